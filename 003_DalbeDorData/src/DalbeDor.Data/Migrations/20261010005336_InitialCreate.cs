using Microsoft.EntityFrameworkCore.Migrations;

namespace DalbeDor.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Cabinet");

            migrationBuilder.DropTable(
                name: "DemandesAcces");

            migrationBuilder.DropTable(
                name: "DemandesRdv");

            migrationBuilder.DropTable(
                name: "DemandesSuppression");

            migrationBuilder.DropTable(
                name: "EtatsDent");

            migrationBuilder.DropTable(
                name: "JournalActions");

            migrationBuilder.DropTable(
                name: "KitsActe");

            migrationBuilder.DropTable(
                name: "LignesDevis");

            migrationBuilder.DropTable(
                name: "LignesOrdonnance");

            migrationBuilder.DropTable(
                name: "MesuresParo");

            migrationBuilder.DropTable(
                name: "ModelesRx");

            migrationBuilder.DropTable(
                name: "MouvementsStock");

            migrationBuilder.DropTable(
                name: "Paiements");

            migrationBuilder.DropTable(
                name: "Postes");

            migrationBuilder.DropTable(
                name: "RendezVous");

            migrationBuilder.DropTable(
                name: "Soins");

            migrationBuilder.DropTable(
                name: "TravauxLabo");

            migrationBuilder.DropTable(
                name: "Utilisateurs");

            migrationBuilder.DropTable(
                name: "Actes");

            migrationBuilder.DropTable(
                name: "Ordonnances");

            migrationBuilder.DropTable(
                name: "Articles");

            migrationBuilder.DropTable(
                name: "Devis");

            migrationBuilder.DropTable(
                name: "Praticiens");

            migrationBuilder.DropTable(
                name: "Patients");
        }
    }
}
