/*
 * Deserializes four time-based warnings with different facility and bay lists. It then checks
 * which messages ShouldShowOn admits for each of the four combinations of a matching or
 * non-matching facility and bay.
 */
using Newtonsoft.Json;
using WpfLockscreen.Models;

namespace WpfLockscreen.Tests;

/// <summary>WarningService shows a time-based warning of the settings only where ShouldShowOn(FacilityId, SimulatorId) lets it.</summary>
public class WarningTargetingTests
{
    [Fact]
    public void A_warning_reaches_only_the_facility_and_bay_it_targets()
    {
        // IDs that match neither configured ID, used for the non-matching side of each
        // combination.
        const string otherFacility = "f0000000-0000-0000-0000-000000000000", otherBay = "b0000000-0000-0000-0000-000000000000";
        // The $$ raw string keeps single braces as JSON and interpolates only the double-brace
        // expressions.
        var settings = JsonConvert.DeserializeObject<AppSettings>($$"""
            { "timeBasedWarnings": [
                { "triggerTime": "22:00", "message": "everywhere" },
                { "triggerTime": "22:00", "message": "facility", "courseIds": ["{{TestBackend.Facility}}"], "spaceIds": [] },
                { "triggerTime": "22:00", "message": "bay", "spaceIds": ["{{TestBackend.Space}}"] },
                { "triggerTime": "22:00", "message": "both", "courseIds": ["{{TestBackend.Facility}}"], "spaceIds": ["{{TestBackend.Space}}"] } ] }
            """)!;

        string[] Shown(string facility, string bay) =>
            settings.TimeBasedWarnings.Where(w => w.ShouldShowOn(facility, bay)).Select(w => w.Message).ToArray();

        // Where keeps the configured order, so the expected arrays follow the JSON order.
        Assert.Equal(["everywhere", "facility", "bay", "both"], Shown(TestBackend.Facility, TestBackend.Space));
        // An empty spaceIds list does not restrict the "facility" warning by bay, but a listed bay
        // does restrict "bay" and "both".
        Assert.Equal(["everywhere", "facility"], Shown(TestBackend.Facility, otherBay));
        Assert.Equal(["everywhere", "bay"], Shown(otherFacility, TestBackend.Space));
        Assert.Equal(["everywhere"], Shown(otherFacility, otherBay));
    }
}
