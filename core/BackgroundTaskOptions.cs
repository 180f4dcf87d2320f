/*
 * Options handed to the configure callback of the registration helpers.
 */
namespace Ixvidor.BackgroundTasks;

/// <summary>
/// Background-task options.
/// </summary>
public sealed class BackgroundTaskOptions
{
}
