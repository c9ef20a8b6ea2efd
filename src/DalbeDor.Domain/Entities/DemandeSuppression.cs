/*
 * Request to delete a rendez-vous or an ordonnance, named by Cible and CibleId. CibleId has no
 * configured foreign key, so it can outlive its target row. The approver, answer date and reply
 * are nullable.
 */
using DalbeDor.Domain.Enums;

namespace DalbeDor.Domain.Entities;

public class DemandeSuppression
{
    public int Id { get; set; }
    public CibleSuppression Cible { get; set; }
    public int CibleId { get; set; }
    public string Description { get; set; } = "";
    public string? Motif { get; set; }
    public string Demandeur { get; set; } = "";
    public DateTime DateDemande { get; set; }
    public StatutDemandeSuppression Statut { get; set; }
    public string? Approbateur { get; set; }
    public DateTime? DateReponse { get; set; }
    public string? Reponse { get; set; }
}
