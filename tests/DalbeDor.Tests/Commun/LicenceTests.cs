/*
 * Tests Licence.Composer and Licence.Verifier on licence text signed with a P-256 ECDSA key.
 * Verifier is given the current instant and, optionally, the expected public key and the pilot
 * machine identifier. The tests cover a valid trial, a field edited after signing, the wrong
 * signing key, an issue time past the grace hours, a finished trial, and a forged publisher code.
 */
using System.Security.Cryptography;
using DalbeDor.Commun;
using Xunit;

namespace DalbeDor.Tests.Commun;

public class LicenceTests
{
    /// <summary>
    /// Read once, so every test here measures days and hours from the same instant.
    /// </summary>
    static readonly DateTime Maintenant = DateTime.UtcNow;
    static readonly string Pilote = EmpreinteMateriel.VersIdentifiant(RandomNumberGenerator.GetBytes(15));

    static string Composer(ECDsa cle, DateTime debut, DateTime emise, string mode = "essai", string? code = null)
        => Licence.Composer(mode, code, Pilote, "cab-1", "127.0.0.1", debut.Ticks, emise.Ticks, cle);

    /// <summary>
    /// Base64 of the SubjectPublicKeyInfo, the form in which Verifier is given the expected key.
    /// </summary>
    static string Pub(ECDsa cle) => Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo());

    [Fact]
    public void Essai_publie_par_le_pc_principal_est_valide_avec_ses_jours_restants()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Started one day ago and issued now, the trial is valid with 2 days left and the trial
        // workstation count.
        var v = Licence.Verifier(Composer(cle, Maintenant.AddDays(-1), Maintenant), Maintenant, Pub(cle), Pilote);
        Assert.True(v.Valide, v.Motif);
        Assert.Equal(EtatLicence.Essai, v.Etat);
        Assert.Equal(2, v.JoursRestants);
        Assert.Equal(Licence.PostesEssai, v.PostesAutorises);
    }

    [Fact]
    public void Licences_refusees_avec_leur_motif()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var autre = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bonne = Composer(cle, Maintenant.AddDays(-1), Maintenant);

        // Changing "cab-1" to "cab-2" after signing must fail the signature check, even without an
        // expected key.
        var modifiee = Licence.Verifier(bonne.Replace("cabinet=cab-1", "cabinet=cab-2"), Maintenant);
        Assert.False(modifiee.Valide);
        Assert.Contains("signature", modifiee.Motif);

        // The signature is sound, but the expected key belongs to another pair, so the licence is
        // refused.
        var autreCle = Licence.Verifier(bonne, Maintenant, Pub(autre), Pilote);
        Assert.False(autreCle.Valide);
        Assert.Contains("pas été signée par le PC principal", autreCle.Motif);

        // Issued one hour beyond HeuresGrace ago, the licence is refused as not renewed.
        var ancienne = Licence.Verifier(Composer(cle, Maintenant.AddDays(-1), Maintenant.AddHours(-Licence.HeuresGrace - 1)), Maintenant);
        Assert.False(ancienne.Valide);
        Assert.Contains("pas été renouvelée", ancienne.Motif);

        // Started JoursEssai + 1 days ago, the trial is reported as EssaiTermine.
        var essaiFini = Licence.Verifier(Composer(cle, Maintenant.AddDays(-Licence.JoursEssai - 1), Maintenant), Maintenant);
        Assert.False(essaiFini.Valide);
        Assert.Equal(EtatLicence.EssaiTermine, essaiFini.Etat);
        Assert.Contains("essai", essaiFini.Motif);
    }

    [Fact]
    public void Code_editeur_sans_la_signature_de_l_editeur_est_refuse()
    {
        // A leading byte of 2 followed by 82 random bytes, in Base32. No publisher signature can
        // match it, so both the signature check and the per-PC check refuse it.
        var faux = Base32.Encode(new byte[] { 2 }.Concat(RandomNumberGenerator.GetBytes(18 + 64)).ToArray());
        Assert.False(Licence.VerifierSignatureEditeur(faux, Maintenant).signatureOk);
        Assert.False(Licence.VerifierCodePourCePc(faux, EmpreinteMateriel.DepuisIdentifiant(Pilote)!, Maintenant).valide);

        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The licence itself is correctly signed in "code" mode, but the forged code embedded in
        // it makes it invalid.
        var v = Licence.Verifier(Composer(cle, Maintenant, Maintenant, "code", faux), Maintenant);
        Assert.False(v.Valide);
        Assert.Contains("invalide", v.Motif);
    }
}
