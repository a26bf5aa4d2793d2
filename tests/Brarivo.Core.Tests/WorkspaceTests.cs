using Brarivo.Core;

namespace Brarivo.Core.Tests;

public class WorkspaceTests
{
    [Fact]
    public void SampleDataPassesValidation()
    {
        var w = SampleData.Create(new DateTime(2026, 6, 15));
        WorkspaceFile.Validate(w);
        Assert.Equal(3, w.Projects.Count);
    }
}
