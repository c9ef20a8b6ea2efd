/*
 * Five plain data classes with settable properties and no logic, whose string properties start as
 * empty strings rather than null.
 */
namespace DalbeDor.App.ViewModels
{
    public class PosteItem
    {
        public int Id { get; set; }
        public string NomPc { get; set; } = "";
        public string Utilisateur { get; set; } = "";
        public string Presence { get; set; } = "";
        public string Role { get; set; } = "";
        /// <summary>
        /// Retire and PeutRetirer are independent flags, and nothing here keeps them consistent.
        /// </summary>
        public bool Retire { get; set; }
        public bool PeutRetirer { get; set; }
    }

    public class PermItem
    {
        public string Cle { get; set; } = "";
        public string Libelle { get; set; } = "";
        public bool Actif { get; set; }
    }

    public class KitItem
    {
        public int Id { get; set; }
        public string Acte { get; set; } = "";
        public string Article { get; set; } = "";
        /// <summary>
        /// Quantite is text, so no numeric check or parsing happens here.
        /// </summary>
        public string Quantite { get; set; } = "";
    }

    public class PraticienItem
    {
        public int Id { get; set; }
        public string NomComplet { get; set; } = "";
        public string Specialite { get; set; } = "";
        public bool Actif { get; set; }
        /// <summary>
        /// StatutLabel and ActionLabel are not derived from Actif, so whatever fills the item must
        /// keep them in step with it.
        /// </summary>
        public string StatutLabel { get; set; } = "";
        public string ActionLabel { get; set; } = "";
    }

    public class JournalItem
    {
        /// <summary>
        /// Date is a string, so any sorting by it is by text order.
        /// </summary>
        public string Date { get; set; } = "";
        public string Utilisateur { get; set; } = "";
        public string Action { get; set; } = "";
        public string Details { get; set; } = "";
    }
}
