using NetLens.Filtering;
using NetLens.Learning;

namespace NetLens.Tests;

public class LearningTests
{
    /// <summary>A lesson's filter buttons go to the packet filter, and its example opens into the packet list.</summary>
    [Fact]
    public void EveryLessonsFiltersCompileAndItsExampleHasPackets()
    {
        foreach (var topic in Topics.All)
        {
            foreach (var (filter, _) in topic.Filters)
                Assert.True(DisplayFilter.Validate(filter) is null, $"{topic.Id}: {filter}: {DisplayFilter.Validate(filter)?.Message}");
            if (topic.Example is { } id)
            {
                Assert.Contains(ExamplePackets.All, example => example.Id == id);
                Assert.NotEmpty(TestPackets.Example(id));
            }
        }
    }
}
