/*
 * Adds a required integer BuildingNo column to Parkings and drops it on rollback; the attributes
 * tie it to AppDbContext and give the id that orders it among the migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RMS.GrpcService.Context;

#nullable disable

namespace RMS.GrpcService.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20230830224526_visitecheck")]
    public partial class visitecheck : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0, and VisitorService stores a building's Id here when it draws a
            // number from that building's pool.
            migrationBuilder.AddColumn<int>(
                name: "BuildingNo",
                table: "Parkings",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "BuildingNo",
                table: "Parkings");
        }
    }
}
