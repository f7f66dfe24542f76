/*
 * Describes a directory scan: a path and filter, whether to search for new files, and what happens
 * to a file on completion or error. It also sets how lines are separated.
 */
namespace DravaZo.Functions.Settings;

/// <summary>
/// Define things like the directory to scan for messages.
/// </summary>
public interface IDirectoryScanSetting : IFunctionWithMessageSetting, ISetting
{
    string DirectoryPath { get; set; }

    string DirectoryFilter { get; set; }

    bool EndAfterProcessing { get; set; }

    bool SearchForNewFiles { get; set; }

    bool DeleteFileOnComplete { get; set; }

    bool MoveIntoDirectoryOnComplete { get; set; }

    string DirectoryToMoveInto { get; set; }

    /// <summary>
    /// Pairs with DirectoryToMoveIntoOnError, as MoveIntoDirectoryOnComplete pairs with
    /// DirectoryToMoveInto.
    /// </summary>
    ErrorActions ErrorAction { get; set; }
    string DirectoryToMoveIntoOnError { get; set; }
    LineSeperators LineSeperator { get; set; }
}
