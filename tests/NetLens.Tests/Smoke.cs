namespace NetLens.Tests;
public class Smoke { [Fact] public void Runs() => Assert.Equal("NetLens", AppInfo.Name); }
