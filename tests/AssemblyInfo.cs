using Xunit;

// The parts share singletons (DBase, OnlineServer.Game, ThreadManager, the Unity stand-in's scene).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
