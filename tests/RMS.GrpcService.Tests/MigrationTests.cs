/*
 * Applies the slotupdate migration's operations to a scratch table and checks that an integer
 * parking column becomes an array holding the old value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RMS.GrpcService.Migrations;

namespace RMS.GrpcService.Tests;

[Collection(nameof(ServiceCollection))]
public class MigrationTests(ServiceFixture fixture) {
    // slotupdate on a table of its own, in a schema of its own, where the building's parking is still one number.
    [Fact]
    public async Task SlotUpdate_TurnsTheBuildingsParkingNumberIntoAPoolOfIt() {
        var pool = await fixture.Db(async db => {
            // Opening the connection explicitly keeps every following command on one connection,
            // so the search_path set below still applies when the generated SQL and the query run.
            await db.Database.OpenConnectionAsync();
            await db.Database.ExecuteSqlRawAsync("""CREATE SCHEMA slotupdate; SET search_path TO slotupdate; CREATE TABLE "Buildings" ("Parking" integer NOT NULL); INSERT INTO "Buildings" VALUES (7)""");
            foreach (var command in db.GetService<IMigrationsSqlGenerator>().Generate(new slotupdate().UpOperations, db.Model))
                await db.Database.ExecuteSqlRawAsync(command.CommandText);
            // SqlQueryRaw with a scalar element type reads a column named Value, hence the alias.
            var parking = await db.Database.SqlQueryRaw<int[]>("""SELECT "Parking" AS "Value" FROM "Buildings" """).SingleAsync();
            // Resetting the search_path stops later work on this connection from resolving tables
            // in the scratch schema.
            await db.Database.ExecuteSqlRawAsync("SET search_path TO DEFAULT");
            return parking;
        });

        Assert.Equal([7], pool);
    }
}
