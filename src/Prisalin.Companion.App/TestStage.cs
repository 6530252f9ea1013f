/*
 * Immutable record that pairs a test stage's name and detail text with its state.
 */
namespace Prisalin.Companion.App;

public sealed record TestStage(string Name, string Detail, TestStageState State);
