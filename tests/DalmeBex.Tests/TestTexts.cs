namespace DalmeBex.Tests;

/// <summary>The resource type of TestTexts.resx, a host's own texts for UseTextsFrom.</summary>
public sealed class TestTexts;
