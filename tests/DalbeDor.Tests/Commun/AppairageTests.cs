/*
 * Tests the pairing helpers in Appairage with P-256 ECDH key pairs for a server, a workstation and
 * an outsider. The helpers are checked for a commitment over a public key and a random value, a
 * six-digit verification code built from both keys and both random values, a proof tied to one key
 * pair and one message, and encryption tied to a key pair and a label. The last test round-trips
 * machine identifiers through Base32 and EmpreinteMateriel.
 */
using System.Security.Cryptography;
using System.Text;
using DalbeDor.Commun;
using Xunit;

namespace DalbeDor.Tests.Commun;

public class AppairageTests
{
    [Fact]
    public void Poste_et_serveur_calculent_le_meme_code_et_l_engagement_tient()
    {
        using var serveur = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var poste = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        string cleServeur = Appairage.ClePublique(serveur), clePoste = Appairage.ClePublique(poste);
        var aleaPoste = Appairage.NouvelAlea();
        var aleaServeur = Appairage.NouvelAlea();

        // The same key and random value must give the same commitment, and a fresh random value
        // must give a different one.
        var engagement = Appairage.Engagement(clePoste, aleaPoste);
        Assert.Equal(engagement, Appairage.Engagement(clePoste, aleaPoste));
        Assert.NotEqual(engagement, Appairage.Engagement(clePoste, Appairage.NouvelAlea()));

        // The code must be exactly six decimal digits, and the same four inputs must always give
        // the same code.
        var codePoste = Appairage.CodeVerification(cleServeur, clePoste, aleaPoste, aleaServeur);
        Assert.Matches("^[0-9]{6}$", codePoste);
        Assert.Equal(codePoste, Appairage.CodeVerification(cleServeur, clePoste, aleaPoste, aleaServeur));
    }

    [Fact]
    public void Preuve_d_une_autre_cle_refusee_et_acces_scelles_pour_un_seul_poste()
    {
        using var serveur = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var poste = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var intrus = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        string cleServeur = Appairage.ClePublique(serveur), clePoste = Appairage.ClePublique(poste);

        // Preuve is made with the workstation's private key and the server's public key.
        // PreuveValide, run on the server with the workstation's public key, accepts it only for
        // the same message. A proof from the outsider's key, or one checked against "recu|DF-A|2",
        // is refused.
        var preuve = Appairage.Preuve(poste, cleServeur, "recu|DF-A|1");
        Assert.True(Appairage.PreuveValide(serveur, clePoste, "recu|DF-A|1", preuve));
        Assert.False(Appairage.PreuveValide(serveur, clePoste, "recu|DF-A|1", Appairage.Preuve(intrus, cleServeur, "recu|DF-A|1")));
        Assert.False(Appairage.PreuveValide(serveur, clePoste, "recu|DF-A|2", preuve));

        // Chiffrer returns a nonce, ciphertext and tag. Only the workstation's key with the same
        // label decrypts. The outsider's key, or the label "DF-B" instead of "DF-A", throws a
        // CryptographicException subtype, so the label is bound into the check.
        var (nonce, chiffre, tag) = Appairage.Chiffrer(serveur, clePoste, Encoding.UTF8.GetBytes("{\"Pin\":\"5719\"}"), "DF-A");
        Assert.Equal("{\"Pin\":\"5719\"}", Encoding.UTF8.GetString(Appairage.Dechiffrer(poste, cleServeur, nonce, chiffre, tag, "DF-A")));
        Assert.ThrowsAny<CryptographicException>(() => Appairage.Dechiffrer(intrus, cleServeur, nonce, chiffre, tag, "DF-A"));
        Assert.ThrowsAny<CryptographicException>(() => Appairage.Dechiffrer(poste, cleServeur, nonce, chiffre, tag, "DF-B"));
    }

    [Fact]
    public void Identifiant_machine_aller_retour_par_base32()
    {
        var octets = RandomNumberGenerator.GetBytes(15);
        Assert.Equal(octets, Base32.Decode(Base32.Encode(octets)));
        var id = EmpreinteMateriel.VersIdentifiant(octets);
        Assert.StartsWith("DF-", id);
        // Parsing accepts a lowercase "df-" prefix, a lowercase body and spaces in place of
        // dashes, and still gives back the original 15 bytes.
        Assert.Equal(octets, EmpreinteMateriel.DepuisIdentifiant("df-" + id[3..].ToLowerInvariant().Replace("-", " ")));
        // An identifier too short to hold 15 bytes parses to null rather than throwing.
        Assert.Null(EmpreinteMateriel.DepuisIdentifiant("DF-ABCD"));
        Assert.True(Licence.MemeMateriel(id, id.ToLowerInvariant()));
    }
}
