/*
 * Creates the TechnicalDocument table in Up and drops it, with all its rows, in Down; no other
 * table is touched.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RMS.GrpcService.Migrations
{
    /// <inheritdoc />
    public partial class TechnicialDocumentAdded : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is non-nullable, so each insert must supply every field, and the text
            // columns accept empty strings but not null. Id is an identity column generated by
            // default, so the database fills it when no value is given but still accepts an
            // explicit one.
            migrationBuilder.CreateTable(
                name: "TechnicalDocument",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Category = table.Column<int>(type: "integer", nullable: false),
                    CardType = table.Column<int>(type: "integer", nullable: false),
                    CardNo = table.Column<int>(type: "integer", nullable: false),
                    UnitId = table.Column<int>(type: "integer", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<int>(type: "integer", nullable: false),
                    IsApproved = table.Column<int>(type: "integer", nullable: false),
                    ResidenceId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    InsertedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on Id is the only constraint, so no unique index or foreign
                    // key ties this table to units, users or residences.
                    table.PrimaryKey("PK_TechnicalDocument", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored document.
            migrationBuilder.DropTable(
                name: "TechnicalDocument");
        }
    }
}
