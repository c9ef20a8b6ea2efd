namespace DalbeDor.Commun;

/// <summary>État de la licence du cabinet, tel que vu par ce poste.</summary>
public enum EtatLicence
{
    /// <summary>
    /// Licence.Verifier sets Activee for mode code, and Essai or EssaiTermine for a trial.
    /// </summary>
    Expiree,
    Essai,
    EssaiTermine,
    Activee,
    EnGraceHorsLigne,
    Revoquee,
}

/// <summary>Rôle de ce PC vis-à-vis de la licence : PC principal (pilote) ou simple poste.</summary>
public enum ModeLicence
{
    Poste,
    PcPrincipal,
}
