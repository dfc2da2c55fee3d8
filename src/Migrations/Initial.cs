/*
 * Adds five required integer columns to Visitors, each defaulting to 0 so rows already present get
 * a value; Down drops the same five and loses what they hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RMS.GrpcService.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // VisitorService reserves parking only when this is 1, so existing rows left at 0 take
            // no part.
            migrationBuilder.AddColumn<int>(
                name: "OverNightParking",
                table: "Visitors",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // VisitorService writes the Id of the visitor's Parking row here.
            migrationBuilder.AddColumn<int>(
                name: "ParkingId",
                table: "Visitors",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // DeleteVisitor gives a number back to a unit pool only when this is 0 or less.
            migrationBuilder.AddColumn<int>(
                name: "ParkingNo",
                table: "Visitors",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // VisitorService treats only 1 and 2 as overnight slot types, and the default 0
            // matches neither.
            migrationBuilder.AddColumn<int>(
                name: "ParkingSlotType",
                table: "Visitors",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The listing calls test this against the unit ids in their scope.
            migrationBuilder.AddColumn<int>(
                name: "UnitId",
                table: "Visitors",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "OverNightParking",
                table: "Visitors");

            migrationBuilder.DropColumn(
                name: "ParkingId",
                table: "Visitors");

            migrationBuilder.DropColumn(
                name: "ParkingNo",
                table: "Visitors");

            migrationBuilder.DropColumn(
                name: "ParkingSlotType",
                table: "Visitors");

            migrationBuilder.DropColumn(
                name: "UnitId",
                table: "Visitors");
        }
    }
}
