using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DalbeDor.Commun;

/// <summary>
/// Annonce d'un cabinet : ce que chaque poste stockera pour retrouver son serveur.
/// </summary>
public sealed record AnnonceCabinet
{
    /// <summary>Version du protocole : évite qu'un vieux client croie comprendre
    /// une annonce dont le format a changé.</summary>
    public string T { get; init; } = Decouverte.Reponse;

    /// <summary>
    /// Key used by Chercher to merge duplicate answers. An announcement whose Cabinet is empty is
    /// dropped there.
    /// </summary>
    public string Cabinet { get; init; } = "";
    public string NomCabinet { get; init; } = "";
    public string Pc { get; init; } = "";

    /// <summary>
    /// These defaults apply when an announcement omits the field. They come from this process's
    /// Ports, so PortAppairage includes the local Decalage.
    /// </summary>
    public int PortBase { get; init; } = Ports.Base;
    public int PortAppairage { get; init; } = Ports.Appairage;

    /// <summary>Clé d'accès réseau (base64, DER SPKI). Vide sur les annonces
    /// des versions précédentes.</summary>
    public string Cle { get; init; } = "";

    /// <summary>Version de l'application du cabinet (YY.M.code), pour que les
    /// autres postes la découvrent et se mettent à jour.</summary>
    public string Version { get; init; } = "";

    /// <summary>Rempli par le client à partir de l'expéditeur du paquet — jamais
    /// par la réponse : un PC ne se nomme pas lui-même son adresse.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Ip { get; set; } = "";
}

/// <summary>
/// Annonce cabinet/poste.
///
/// Un poste n'a pas besoin d'adresse fixe : le cabinet répond là où il se trouve.
/// </summary>
public static class Decouverte
{
    /// <summary>Préfixes distincts : une réponse ne doit pas être interprétée comme une
    /// demande, ni l'inverse.</summary>
    public const string Appel = "DFCHERCHE2";
    public const string Reponse = "DFCABINET2";

    /// <summary>Envoie un appel sur chaque interface locale et attend les réponses
    /// pendant <paramref name="delai"/>.
    ///
    /// <paramref name="cabinetId"/> garde les annonces dont le cabinet correspond.
    /// <paramref name="cibles"/> permet d'interroger directement un PC précis, utile
    /// quand la diffusion est filtrée.</summary>
    public static List<AnnonceCabinet> Chercher(
        TimeSpan delai,
        string? cabinetId = null,
        IEnumerable<IPAddress>? cibles = null)
    {
        var trouves = new List<AnnonceCabinet>();
        try
        {
            // IPv4 socket, so only IPv4 answers are received.
            using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            // Désactive la CONNRESET levée quand un PC répond à un appel diffusé
            // alors que son service est arrêté — cause des sondages avortés.
            try { udp.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); } catch { }
            // Ephemeral local port: answers return to whatever port this socket got, so two
            // searches on the same PC do not receive each other's replies.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var appel = Encoding.UTF8.GetBytes(Appel);
            // With explicit cibles, neither broadcast nor loopback is probed. Otherwise loopback
            // is added so a cabinet running on this same PC also answers.
            var destinations = cibles ?? Reseau.AdressesDeDiffusion().Append(IPAddress.Loopback);
            foreach (var a in destinations)
            {
                // A failing destination is skipped so the remaining interfaces still get the call.
                try { udp.Send(appel, appel.Length, new IPEndPoint(a, Ports.Decouverte)); } catch { }
            }

            var fin = DateTime.UtcNow + delai;
            while (DateTime.UtcNow < fin)
            {
                // Each wait is limited to what is left of the delay. With delai 2 s and 1.5 s
                // gone, ReceiveTimeout is 500 ms. When the timeout expires, Receive throws a
                // SocketException other than ConnectionReset, and that ends the loop.
                int reste = (int)(fin - DateTime.UtcNow).TotalMilliseconds;
                // Needed because a ReceiveTimeout of 0 means wait forever, and the int cast turns
                // anything under 1 ms into 0.
                if (reste <= 0) break;
                udp.Client.ReceiveTimeout = reste;
                IPEndPoint? de = null;
                byte[] paquet;
                try { paquet = udp.Receive(ref de); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Un PC a répondu à un appel en diffusion alors que son
                    // service n'écoutait plus : la pile le signale par un
                    // « ICMP port unreachable », rapporté en CONNRESET sur ce
                    // socket. Sans ce filtre, l'exception avorterait le
                    // sondage entier.
                    continue;
                }
                catch (SocketException) { break; }

                // Packets over 4096 bytes are ignored without being parsed.
                if (paquet.Length > 4096) continue;
                AnnonceCabinet? annonce;
                try { annonce = JsonSerializer.Deserialize<AnnonceCabinet>(paquet, Json.Options); }
                catch { continue; }
                // The prefix check keeps a probe, or a packet in another format, from being taken
                // as an announcement.
                if (annonce is null || annonce.T != Reponse) continue;
                // The cabinet filter ignores case.
                if (cabinetId is not null
                    && !string.Equals(annonce.Cabinet, cabinetId, StringComparison.OrdinalIgnoreCase)) continue;
                if (annonce.Cabinet.Length == 0) continue;

                // The sender's address overwrites Ip before deduplication, so the loopback test
                // below sees where the packet really came from.
                annonce.Ip = de.Address.ToString();
                // Deduplication compares Cabinet exactly, case included. The first announcement
                // kept stays unless the loopback rule below replaces it.
                int i = trouves.FindIndex(x => x.Cabinet == annonce.Cabinet);
                if (i < 0) trouves.Add(annonce);
                // Deux PC du même cabinet : l'adresse joignable en priorité est celle
                // d'une interface réelle, pas le retour de boucle. Un paquet venu de
                // 127.0.0.1 ne passe pas vers un autre poste.
                else if (trouves[i].Ip.StartsWith("127.") && !annonce.Ip.StartsWith("127."))
                    trouves[i] = annonce;
            }
        }
        catch { /* réseau indisponible : aucun cabinet trouvé */ }
        // If the network fails partway, whatever was already collected is still returned.
        return trouves;
    }
}
