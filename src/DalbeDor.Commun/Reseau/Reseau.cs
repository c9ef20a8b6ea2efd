/*
 * Works out IPv4 addresses that are useful on a local network. It can test whether an address is
 * private, list broadcast targets for discovery, and rank this machine's own private addresses so
 * the most reachable one comes first. Each of the two enumerations queries the interfaces anew and
 * swallows enumeration failures.
 */
using System.Collections.Generic; using System.Linq; using System.Net; using System.Net.NetworkInformation; using System.Net.Sockets;
namespace DalbeDor.Commun;
public static class Reseau
{
    /// <summary>
    /// Accepts 10/8, 172.16–172.31, 192.168/16, link-local 169.254/16 and loopback 127/8. IPv6 and
    /// unparsable text give false, and so does 172.32.0.1.
    /// </summary>
    public static bool EstPrivee(string ip) { if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false; var o = a.GetAddressBytes(); return o[0] == 10 || (o[0] == 172 && o[1] >= 16 && o[1] <= 31) || (o[0] == 192 && o[1] == 168) || (o[0] == 169 && o[1] == 254) || o[0] == 127; }
    // Adresses de diffusion : d'abord la diffusion générale (255.255.255.255),
    // puis l'adresse de diffusion calculée pour chaque interface IPv4 active
    // (hors bouclage), sans doublon.
    public static IEnumerable<IPAddress> AdressesDeDiffusion()
    {
        // Yielded before interfaces are queried, so callers always receive at least this address.
        yield return IPAddress.Broadcast;
        var vues = new HashSet<string>();
        NetworkInterface[] interfaces;
        // C# forbids yield inside a try that has a catch, so only the query itself is guarded. A
        // failure simply ends the sequence after the general broadcast.
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); } catch { yield break; }
        foreach (var i in interfaces)
        {
            if (i.OperationalStatus != OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var u in i.GetIPProperties().UnicastAddresses)
            {
                if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask == null) continue;
                var ip = u.Address.GetAddressBytes(); var masque = u.IPv4Mask.GetAddressBytes();
                var diffusion = new byte[4]; for (int k = 0; k < 4; k++) diffusion[k] = (byte)(ip[k] | (masque[k] ^ 255));
                var adr = new IPAddress(diffusion);
                // Two interfaces on the same subnet yield their shared broadcast address only
                // once.
                if (vues.Add(adr.ToString())) yield return adr;
            }
        }
    }
    // Ordre de PRÉFÉRENCE : la meilleure adresse d'abord. Les adresses des
    // cartes virtuelles du PC principal (VMware, Hyper-V, WSL, Docker, Bluetooth…)
    // sont reléguées en fin de liste, car souvent injoignables depuis les postes.
    private static readonly string[] MotsVirtuels = ["vpn","tunnel","tap-","nordlynx","wireguard","openvpn","virtual","vmware","virtualbox","hyper-v","hamachi","zerotier","tailscale","docker","wsl","teredo","bluetooth","pseudo","loopback","miniport"];
    /// <summary>
    /// Unlike EstPrivee, this keeps only 10/8, 172.16–31 and 192.168/16 addresses, leaving out
    /// link-local and loopback ones. Tunnel-type interfaces are also skipped entirely.
    /// </summary>
    public static IReadOnlyList<string> Adresses
    {
        get
        {
            var liste = new List<(int, string)>();
            try
            {
                foreach (var i in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (i.OperationalStatus != OperationalStatus.Up) continue;
                    if (i.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                    var p = i.GetIPProperties();
                    bool aPasserelle = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    var etiquette = (i.Name + " " + i.Description).ToLowerInvariant();
                    // Substring match on the lowercased name and description, so "Hyper-V Virtual
                    // Ethernet Adapter" counts as virtual.
                    bool virtuelle = MotsVirtuels.Any(m => etiquette.Contains(m));
                    foreach (var u in p.UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var o = u.Address.GetAddressBytes();
                        if (o[0] == 169 && o[1] == 254) continue;
                        if (!(o[0] == 10 || (o[0] == 172 && o[1] >= 16 && o[1] <= 31) || (o[0] == 192 && o[1] == 168))) continue;
                        // For example, a physical Wi-Fi card with a gateway on 192.168.1.x scores
                        // 8+4+2+1=15. A Docker bridge on 172.17.x with no gateway and Ethernet
                        // type scores only 2.
                        int score = 0;
                        if (!virtuelle) score += 8;   // carte physique réelle
                        if (aPasserelle) score += 4;   // passerelle réelle (donc accès LAN)
                        if (i.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211) score += 2;
                        if (o[0] == 192 && o[1] == 168) score += 1;
                        liste.Add((score, u.Address.ToString()));
                    }
                }
            }
            catch { }
            // The sort is stable, so equal scores keep interface order. Distinct keeps the first
            // copy of an address, which is its highest-scoring one.
            return liste.OrderByDescending(t => t.Item1).Select(t => t.Item2).Distinct().ToList();
        }
    }
}
