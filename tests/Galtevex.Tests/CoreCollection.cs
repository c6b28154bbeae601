using Xunit;

namespace Galtevex.Tests;

/// <summary>
/// Tests that drive the native motion core stand-in (one core per process) run one at a time.
/// </summary>
[CollectionDefinition("core", DisableParallelization = true)]
public sealed class CoreCollection { }
