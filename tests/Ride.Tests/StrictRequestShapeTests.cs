/*
 * Tests StrictRequestShape, which checks a parsed JSON element against a target type and returns
 * errors, each with a field path and a code. StrictRequest takes part in strict checking through
 * JsonUnmappedMemberHandling.Disallow; Item does not. Each bad input is expected to give exactly
 * one error whose path starts at "Parameter". A flood of unknown members must stop at 50 errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.ServiceInvoker.ServiceSurface;

namespace Ride.Tests;

public class StrictRequestShapeTests
{
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class StrictRequest
    {
        public Guid? Id { get; set; }
        public string? Name { get; set; }
        public int Count { get; set; }
        public List<Item>? Items { get; set; }
        /// <summary>
        /// This property has a getter but no setter, so a "computed" member in the JSON counts as
        /// UnknownField, not as a match.
        /// </summary>
        public string Computed => "";
    }

    public sealed class Item { public Guid Id { get; set; } }

    [Theory]
    [InlineData("""{"id":"not-a-guid"}""", "Parameter.Id", "InvalidIdentifier")]
    [InlineData("""{"name":null}""", "Parameter.Name", "NullNotAllowed")]
    [InlineData("""{"name":5}""", "Parameter.Name", "InvalidType")]
    [InlineData("""{"extra":1}""", "Parameter", "UnknownField")]
    [InlineData("""{"computed":"x"}""", "Parameter", "UnknownField")]
    [InlineData("""{"name":"a","NAME":"b"}""", "Parameter.Name", "DuplicateField")]
    [InlineData("""{"items":{}}""", "Parameter.Items", "InvalidType")]
    [InlineData("""{"items":[{"id":"8f0c2a6e-0000-4000-8000-000000000001"},{"id":7}]}""", "Parameter.Items[1].Id", "InvalidIdentifier")]
    [InlineData("""[]""", "Parameter", "InvalidType")]
    public void Validate_ReportsFieldPathAndCode(string json, string field, string code)
    {
        var errors = StrictRequestShape.Validate(JsonDocument.Parse(json).RootElement, typeof(StrictRequest));

        Assert.Equal([(field, code)], errors.Select(e => (e.Field, e.Code)));
    }

    [Fact]
    public void Validate_AcceptsWellFormedInput_OnlyStrictTypesAreStrict_AndCapsErrorsAtFifty()
    {
        var valid = """{"id":"8f0c2a6e-0000-4000-8000-000000000001","name":"a","count":2,"items":[]}""";
        // 80 distinct unknown members; the count of 50 errors shows the cap, not the input size.
        var hostile = "{" + string.Join(",", Enumerable.Range(0, 80).Select(i => $"\"f{i}\":1")) + "}";

        Assert.True(StrictRequestShape.IsValid(JsonDocument.Parse(valid).RootElement, typeof(StrictRequest)));
        Assert.Equal((true, false), (StrictRequestShape.IsStrict(typeof(StrictRequest)), StrictRequestShape.IsStrict(typeof(Item))));
        Assert.Equal(50, StrictRequestShape.Validate(JsonDocument.Parse(hostile).RootElement, typeof(StrictRequest)).Count);
    }
}
