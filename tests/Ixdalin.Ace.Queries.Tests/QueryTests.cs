/*
 * Runs each query class against a fresh database served by TdsServer, seeds it with SQL inserts
 * and checks paging, filters, joins and the returned models. Each test makes its own AceDatabase
 * inside a using, so its server and file are removed when the test ends and no rows are shared
 * between tests. Several tests reuse the Devices and EventTypes scripts, so editing either one
 * changes what all of those tests expect.
 */
using Ixdalin.Ace.Core.Queries;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Ixdalin.Ace.Queries.Tests
{
    public class QueryTests
    {
        [Fact]
        public async Task Areas_PagedByCursor_WithCounts_NoDeleted_ByDivision()
        {
            // A3 is deleted, so only A1 and A2 are visible. Persons are counted per AREAID and
            // cars per PARKINGAREAID. A2 therefore gets two persons from its two rows and two cars
            // from the rows of A2 and A1 that park in A2.
            using var db = new AceDatabase(@"
INSERT INTO AREAS (AREAID, NAME, PARKING, CLIENTID, DATECREATED, DATEDELETED) VALUES
 ('A1', 'Hall', 0, 'D1', '2024-01-02 03:04:05', NULL), ('A2', 'Garage', 1, 'D2', NULL, NULL), ('A3', 'Old', 0, 'D1', NULL, '2024-02-01 00:00:00');
INSERT INTO CURRENTACCESSSTATE (AREAID, PARKINGAREAID) VALUES ('A2', 'A2'), ('A2', NULL), ('A1', 'A2');");
            // AreaQueries takes the database as its connection string provider.
            var queries = new AreaQueries(db);

            // With Limit 1 the page holds A2 and the cursor is A1, the Id the next page starts
            // with, so the rows come in descending Id order.
            var first = await queries.QueryAsync(new AceAreaQuery { Limit = 1 });
            var garage = Assert.Single(first.Records);
            Assert.Equal(("A2", true, 2, 2), (garage.Id, garage.IsParking, garage.CountPersons, garage.CountCars));
            Assert.Equal("A1", first.NextCursor);

            var second = await queries.QueryAsync(new AceAreaQuery { Limit = 1, Cursor = first.NextCursor });
            var hall = Assert.Single(second.Records);
            // A1 has one person from the row it shares with A2's parking but no cars, and its
            // created text is read back as a DateTime.
            Assert.Equal(("A1", 1, 0, new DateTime(2024, 1, 2, 3, 4, 5)), (hall.Id, hall.CountPersons, hall.CountCars, hall.DateCreated));
            // A1 is the last visible area, so the cursor is null.
            Assert.Null(second.NextCursor);

            // The D1 filter leaves out A2 of D2, and it also leaves out the deleted A3 even though
            // that area belongs to D1.
            var division = await queries.QueryAsync(new AceAreaQuery { DivisionIds = new[] { "D1" } });
            Assert.Equal(new[] { "A1" }, division.Records.Select(a => a.Id));
        }

        /// <summary>
        /// D1 is a live reader in group G1 with a current mode. D2 is deleted and D9 is a guard
        /// tour device. G2 has a REDUNDANT_MAC type, and no device uses WS_NT.
        /// </summary>
        private const string Devices = @"
INSERT INTO DEVICETYPES (TYPE, FAMILY) VALUES ('READER_T', 'READER'), ('WS_NT', 'WS'), ('BSGUARDTOUR', 'TOUR');
INSERT INTO DEVICEGROUPTYPES (TYPE, FAMILY) VALUES ('ENTRANCE_T', 'ENTRANCE'), ('REDUNDANT_MAC', 'MAC');
INSERT INTO DEVICES (ID, TYPE, DISPLAYTEXT, PARAMETERS, CLIENTID, DATECREATED, DATEDELETED) VALUES
 ('D1', 'READER_T', 'Front reader', 'IP=1', 'DIV1', '2024-03-04 05:06:07', NULL), ('D2', 'READER_T', 'Old reader', NULL, 'DIV1', NULL, '2024-01-01 00:00:00'), ('D9', 'BSGUARDTOUR', 'Tour', NULL, 'DIV1', NULL, NULL);
INSERT INTO DEVICEGROUPS (DEVGROUPID, TYPE, DISPLAYTEXT) VALUES ('G1', 'ENTRANCE_T', 'Front entrance'), ('G2', 'REDUNDANT_MAC', 'Pair');
INSERT INTO DEVICESINGROUP (DEVGROUPID, DEVID) VALUES ('G1', 'D1');
INSERT INTO CURRENTDEVICEMODE (DEVID, PARAMETERS) VALUES ('D1', 'MODE=2');";

        [Fact]
        public async Task Devices_WithGroupsFamiliesAndModes_NoGuardTourNorRedundantMac()
        {
            using var db = new AceDatabase(Devices);
            // DeviceQueries also takes a logger, and the null logger discards what it writes.
            var queries = new DeviceQueries(NullLogger<DeviceQueries>.Instance, db);

            // Only G1 and D1 come back, with the group first. D2 is left out as deleted, D9 as a
            // guard tour device and G2 as a redundant MAC pair.
            var all = await queries.QueryAsync(new AceDeviceQuery());
            Assert.Equal(new[] { "G1", "D1" }, all.Records.Select(d => d.Id));
            var reader = all.Records[1];
            // Family comes from the device type, Parameters from the DEVICES row and
            // OverrideParameters from the current device mode.
            Assert.Equal(("G1", "READER", "IP=1", "MODE=2", new DateTime(2024, 3, 4, 5, 6, 7)),
                (reader.DeviceGroupId, reader.Family, reader.Parameters, reader.OverrideParameters, reader.DateCreated));
            // A group row gets its own Id as DeviceGroupId and the family of its group type.
            Assert.Equal(("G1", "ENTRANCE"), (all.Records[0].DeviceGroupId, all.Records[0].Family));

            // A part of the display text is enough to match. The deleted "Old reader" and the
            // group "Front entrance" stay out.
            var byText = await queries.QueryAsync(new AceDeviceQuery { DisplayText = "reader" });
            Assert.Equal(new[] { "D1" }, byText.Records.Select(d => d.Id));
        }

        [Fact]
        public async Task DeviceExists_OnlyForPresentDevices()
        {
            using var db = new AceDatabase(Devices);
            var queries = new DeviceQueries(NullLogger<DeviceQueries>.Instance, db);

            Assert.True(await queries.ExistsAsync(new AceDeviceExistsQuery { DeviceId = "D1" }));
            // A deleted device counts as absent, just like an Id that has no row.
            Assert.False(await queries.ExistsAsync(new AceDeviceExistsQuery { DeviceId = "D2" }));
            Assert.False(await queries.ExistsAsync(new AceDeviceExistsQuery { DeviceId = "D7" }));
        }

        [Fact]
        public async Task DeviceTypes_LeaveOutWorkstationAndGuardTour_AddEntranceGroups()
        {
            using var db = new AceDatabase(Devices);

            var types = await new DeviceTypeQueries(db).QueryAsync(new AceDeviceTypeQuery());
            // Device types come first and entrance group types after them. WS_NT, BSGUARDTOUR and
            // REDUNDANT_MAC are left out.
            Assert.Equal(new[] { "READER_T", "ENTRANCE_T" }, types.Select(t => t.Type));
        }

        /// <summary>
        /// E1 is in two categories, E2 in one and E3 in none. E3 is hidden.
        /// </summary>
        private const string EventTypes = @"
INSERT INTO EVENTTYPES (EVENTTYPEID, SYMBOL, NAME, NUMBER, ISVISIBLE) VALUES
 ('E1', 'ACCESS', 'Access granted', 2, 1), ('E2', 'ALARM', 'Alarm', 10, 1), ('E3', 'HIDDEN', 'Hidden', 3, 0);
INSERT INTO EVENTCATEGORIES (EVENTCATEGORYID, SYMBOL, NAME, NUMBER, ISVISIBLE) VALUES ('C1', 'ACC', 'Access', 1, 1), ('C2', 'SYS', 'System', 2, 1);
INSERT INTO EVENTTYPESTOCATEGORIES (EVENTTYPEID, EVENTCATEGORYID) VALUES ('E1', 'C1'), ('E1', 'C2'), ('E2', 'C2');";

        [Fact]
        public async Task EventTypes_OnceWithAllCategories_PagedByNumber_Filtered()
        {
            using var db = new AceDatabase(EventTypes);
            var queries = new EventTypeQueries(db);

            // The first page holds 10, with 2 as the cursor, so types are ordered by Number as
            // numbers descending: as text "2" would come before "10". The hidden E3 with Number 3
            // is missing, so paged results hold visible types only.
            var first = await queries.QueryAsync(new AceEventTypeQuery { Limit = 1 });
            Assert.Equal(new[] { "10" }, first.Records.Select(e => e.Number));
            Assert.Equal("2", first.NextCursor);

            var second = await queries.QueryAsync(new AceEventTypeQuery { Limit = 1, Cursor = first.NextCursor });
            var access = Assert.Single(second.Records);
            // E1 comes back as a single record carrying both categories, not once per category
            // row.
            Assert.Equal(new[] { "C1", "C2" }, access.Categories.Select(c => c.EventCategoryId).OrderBy(c => c));

            // IsVisible false selects the hidden types alone.
            var invisible = await queries.QueryAsync(new AceEventTypeQuery { IsVisible = false });
            Assert.Equal(new[] { "HIDDEN" }, invisible.Records.Select(e => e.Symbol));
            // The name filter matches a part of the name, so "larm" finds "Alarm".
            var byName = await queries.QueryAsync(new AceEventTypeQuery { EventTypeName = "larm" });
            Assert.Equal(new[] { "ALARM" }, byName.Records.Select(e => e.Symbol));
            // DisablePaging returns every visible type even though Limit is 1.
            var all = await queries.QueryAsync(new AceEventTypeQuery { Limit = 1, DisablePaging = true });
            Assert.Equal(new[] { "10", "2" }, all.Records.Select(e => e.Number));
        }

        [Fact]
        public async Task EventType_ByNumber_WithCategories_OrNull()
        {
            using var db = new AceDatabase(EventTypes);
            var queries = new EventTypeQueries(db);

            // GetAsync looks a type up by its Number given as text, counts both of E1's categories
            // and returns null when no type has that number.
            var access = await queries.GetAsync("2");
            Assert.Equal(("ACCESS", true, 2), (access.Symbol, access.IsVisible, access.Categories.Count));
            Assert.Null(await queries.GetAsync("99"));
        }

        [Fact]
        public async Task OssSoCard_StateByHexCodeData_OrNullCard()
        {
            // Card 0A1B2C is blacklisted and has a validity window. Holder P1 has extended open
            // time and is not locked.
            using var db = new AceDatabase(@"
INSERT INTO PERSONS (PERSID, PERSCLASS) VALUES ('P1', 'E');
INSERT INTO ACPERSONS (PERSID, STATUS, EXTOPENTIME, LOCKED) VALUES ('P1', 1, 1, 0);
INSERT INTO CARDS (PERSID, CODEDATA, CODETYPE, STATUS, VALIDFROM, VALIDUNTIL, USAGETYPEID) VALUES
 ('P1', X'0A1B2C', 'MIFARE', 1, '2024-01-01 00:00:00', '2025-06-30 12:00:00', 'FF00011A00000001'),
 ('P1', X'00112233445566778899AABBCCDDEEFF', 'MIFARE', 1, NULL, NULL, 'FF00011A00000001');
INSERT INTO BLACKLIST (CODEDATA) VALUES (X'0A1B2C');");
            var queries = new OssSoCardQueries(NullLogger<OssSoCardQueries>.Instance, db);

            // The query asks for DESFIRE while the stored type is MIFARE, so the card is still
            // returned but InvalidCardType is set. CodeData comes back as uppercase hex of the
            // stored bytes.
            var card = (await queries.QueryAsync(new AceOssSoCardQuery { CodeData = "0A1B2C", CardType = "DESFIRE" })).Card;
            Assert.Equal(("P1", "0A1B2C", new DateTime(2025, 6, 30, 12, 0, 0)), (card.CredentialHolderId, card.CodeData, card.CardValidUntil));
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, card.BinaryCodeData);
            // BlackListedCard comes from the BLACKLIST row and HasExtendedUnlockTime from
            // EXTOPENTIME 1. InvalidCard, DeletedCard, LockedCredentialHolder and
            // InvalidCredentialHolderClass stay false for status 1, LOCKED 0 and class E.
            Assert.Equal((true, true, false, false, false, true, false, false),
                (card.BlackListedCard, card.InvalidCardType, card.InvalidCard, card.DeletedCard, card.InvalidCardUsageType,
                 card.HasExtendedUnlockTime, card.LockedCredentialHolder, card.InvalidCredentialHolderClass));

            // When no card has the code data, the result itself is still returned and only its
            // Card is null.
            Assert.Null((await queries.QueryAsync(new AceOssSoCardQuery { CodeData = "FFFF", CardType = "MIFARE" })).Card);
            // A 16-byte code comes back as the same 32 hex characters.
            var longCode = "00112233445566778899AABBCCDDEEFF";
            Assert.Equal(longCode, (await queries.QueryAsync(new AceOssSoCardQuery { CodeData = longCode, CardType = "MIFARE" })).Card?.CodeData);
        }

        [Fact]
        public async Task PatrolReader_DeviceAndItsDivision_OrNull()
        {
            using var db = new AceDatabase(@"
INSERT INTO DEVICES (ID, CLIENTID) VALUES ('D1', 'DIV1');
INSERT INTO PATROLREADERS (PREADERID, PATROLID, READERID) VALUES ('PR1', 'PAT1', 'D1');");
            var queries = new PatrolReaderQueries(db);

            // GetDeviceAsync maps a patrol reader Id to its device and that device's division, and
            // returns null for an unknown reader.
            var device = await queries.GetDeviceAsync("PR1");
            Assert.Equal(("D1", "DIV1"), (device.DeviceId, device.DivisionId));
            Assert.Null(await queries.GetDeviceAsync("PR9"));
        }

        [Fact]
        public async Task ThreatLevels_ByActiveAndById()
        {
            using var db = new AceDatabase(@"
INSERT INTO TLTHREATLEVELS (ID, NUMBER, NAME, ACTIVE) VALUES ('T1', 1, 'Low', 1), ('T2', 2, 'High', 0);");
            var queries = new ThreatLevelQueries(db);

            // Query and QueryAsync both take the filter object; IsActive true leaves out the
            // inactive T2.
            Assert.Equal(new[] { "T1" }, queries.Query(new AceThreatLevelQuery { IsActive = true }).Select(t => t.Id));
            var high = Assert.Single(await queries.QueryAsync(new AceThreatLevelQuery { Id = "T2" }));
            // Number comes back as text, and ACTIVE 0 reads as false.
            Assert.Equal(("2", "High", false), (high.Number, high.Name, high.Active));
        }

        [Fact]
        public async Task Workstations_ByNameAndByDivisions()
        {
            using var db = new AceDatabase(@"
INSERT INTO WORKSTATIONS (DEVICEID, NAME, CLIENTID) VALUES ('W1', 'Desk', 'D1'), ('W2', 'Gate', 'D2'), ('W3', 'Lobby', 'D3');");
            var queries = new WorkstationQueries(db);

            // The name filter picks W2 alone.
            Assert.Equal(new[] { "W2" }, queries.Query(new AceWorkstationQuery { Name = "Gate" }).Select(w => w.Id));
            var divisions = await queries.QueryAsync(new AceWorkstationQuery { DivisionIds = new[] { "D1", "D3" } });
            // The result is sorted before the check because the test does not rely on the order of
            // the division rows.
            Assert.Equal(new[] { "W1", "W3" }, divisions.Select(w => w.Id).OrderBy(id => id));
        }
    }
}
