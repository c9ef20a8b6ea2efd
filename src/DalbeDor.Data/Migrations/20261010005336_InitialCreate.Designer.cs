using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalbeDor.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DalbeDorDbContext))]
    [Migration("20261010005336_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
