/*
 * Enums are stored as their integer values. RoleUtilisateur numbers are explicit; the others
 * follow declaration order from 0, so reordering their members changes what stored rows mean.
 */
namespace DalbeDor.Domain.Enums;

/// <summary>Le praticien vient en premier (listes de connexion triées par rôle).</summary>
public enum RoleUtilisateur { Praticien = 0, Assistante = 1, Gerant = 2 }

public enum StatutRendezVous { Planifie, Confirme, Honore, Absent, Annule }

public enum StatutDevis { EnAttente, Accepte, Refuse }

public enum StatutLabo { Envoye, Recu, Pose }

public enum TypeMouvement { Entree, Sortie }

public enum EtatDentaire { Saine, Carie, Soin, Couronne, Absente, Implant }

public enum CibleSuppression { RendezVous, Ordonnance }

public enum StatutDemandeAcces { EnAttente, Acceptee, Confirmee, Refusee, Annulee }

public enum StatutDemandeSuppression { EnAttente, Approuvee, Refusee }
