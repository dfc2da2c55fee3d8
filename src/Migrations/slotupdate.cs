/*
 * Turns Buildings.Parking from a single integer into an integer array and back again, with raw SQL
 * converting the data before each AlterColumn.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RMS.GrpcService.Migrations
{
    /// <inheritdoc />
    public partial class slotupdate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL turns an integer into an integer[] only by a USING clause, which AlterColumn does not write.
            migrationBuilder.Sql("ALTER TABLE \"Buildings\" ALTER COLUMN \"Parking\" TYPE integer[] USING ARRAY[\"Parking\"];");
            // This runs after the SQL above has already converted the data, and it restates the
            // new type and the non-null rule.
            migrationBuilder.AlterColumn<int[]>(
                name: "Parking",
                table: "Buildings",
                type: "integer[]",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the first element survives the way back, because PostgreSQL arrays start at
            // index 1 and coalesce gives 0 where Parking[1] is null. Example: {12,15} becomes 12,
            // and {} becomes 0.
            migrationBuilder.Sql("ALTER TABLE \"Buildings\" ALTER COLUMN \"Parking\" TYPE integer USING coalesce(\"Parking\"[1], 0);");
            migrationBuilder.AlterColumn<int>(
                name: "Parking",
                table: "Buildings",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int[]),
                oldType: "integer[]");
        }
    }
}
