/*
 * Reads the demo project's fixed data over the service: variables with their properties, the OData
 * options $filter, $orderby, $skip and $top, the equipment tree through keys and navigation links,
 * alarm groups and classes, and archive values within a time range.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Everywhere.Tests
{
    public class ReadTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test calls Start. Start returns at
        /// once when the service already runs with write access over the demo project.
        /// </summary>
        public ReadTests()
        {
            Service.Start();
        }

        [Fact]
        public void VariablesAsTheProjectGivesThem()
        {
            JArray variables = Service.Get("Variables").Results;
            Assert.Equal(7, variables.Count);

            JToken level = Service.Get("Variables(5)").D;
            Assert.Equal("Tank1_Level", (string)level["Name"]);
            Assert.Equal("Tank 1 level", (string)level["Identification"]);
            Assert.Equal("Level", (string)level["ResourcesLabel"]);
            Assert.Equal("%", (string)level["Unit"]);
            Assert.Equal(0.0, (double)level["MinimumValue"]);
            Assert.Equal(100.0, (double)level["MaximumValue"]);
            // A variable's equipment group GUIDs come as one string joined by semicolons.
            Assert.Equal("g11;g12", (string)level["EquipmentGroupGuids"]);
            Assert.Equal(404, Service.Get("Variables(999)").Status);
        }

        [Fact]
        public void FilterOrderTopAndSkipNarrowVariables()
        {
            JArray named = Service.Get("Variables?$filter=Name eq 'Pump1_Speed'").Results;
            Assert.Equal(2, (int)named.Single()["Id"]);

            // Sorting names descending, skipping one and taking two leaves the two names that
            // follow the single name sorting above Tank1_Temperature.
            JArray page = Service.Get("Variables?$orderby=Name desc&$skip=1&$top=2").Results;
            Assert.Equal(new[] { "Tank1_Temperature", "Tank1_Level" }, page.Select(v => (string)v["Name"]));
        }

        [Fact]
        public void EquipmentTreeByKeyAndNavigation()
        {
            Assert.Equal("Plant", (string)Service.Get("EquipmentModels('m1')").D["Name"]);
            JArray top = Service.Get("EquipmentModels('m1')/EquipmentGroups").Results;
            Assert.Equal(new[] { "g1", "g2" }, top.Select(g => (string)g["Guid"]));

            // Navigation from a group lists its child groups, and from a child it leads back to
            // the parent.
            JArray children = Service.Get("EquipmentGroups('g1')/ChildGroups").Results;
            Assert.Equal(new[] { "g11", "g12" }, children.Select(g => (string)g["Guid"]));
            Assert.Equal("Valves", (string)Service.Get("EquipmentGroups('g1')/ChildGroups('g12')").D["Name"]);
            Assert.Equal("Area 1", (string)Service.Get("EquipmentGroups('g11')/ParentGroup").D["Name"]);
            Assert.Equal(5, Service.Get("EquipmentGroups").Results.Count);
        }

        [Fact]
        public void AlarmGroupsAndClassesByNumber()
        {
            Assert.Equal(2, Service.Get("AlarmGroups").Results.Count);
            Assert.Equal("Production", (string)Service.Get("AlarmGroups(2)").D["Name"]);
            Assert.Equal(2, Service.Get("AlarmClasses").Results.Count);
            Assert.Equal("Needs immediate action", (string)Service.Get("AlarmClasses(1)").D["Description"]);
        }

        [Fact]
        public void ArchiveValuesInATimeRange()
        {
            Assert.Equal(2, Service.Get("Archives").Results.Count);
            Assert.Equal("A1", (string)Service.Get("Archives('A1')").D["Id"]);

            // ge and le both include their bound, so three values fall in the range.
            JArray values = Service.Get("Archives('A1')/Values?$filter=Timestamp ge 1700000060000L and Timestamp le 1700000180000L").Results;

            Assert.Equal(new[] { "20", "35", "50" }, values.Select(v => (string)v["Value"]));
            // A literal is accepted on the left of the comparison too, and lt excludes its bound.
            JArray lower = Service.Get("Archives('A1')/Values?$filter=1700000180000L lt Timestamp and Timestamp lt 1700001000000L").Results;
            Assert.Equal(new[] { "42" }, lower.Select(v => (string)v["Value"]));
        }
    }
}
