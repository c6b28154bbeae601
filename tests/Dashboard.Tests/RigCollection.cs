using Xunit;

namespace Dashboard.Tests;

/// <summary>
/// Tests that drive the native rig stand-in (one controller per process) run one at a time.
/// </summary>
[CollectionDefinition("rig", DisableParallelization = true)]
public sealed class RigCollection { }
