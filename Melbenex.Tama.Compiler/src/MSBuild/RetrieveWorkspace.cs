/*
 * MSBuild task that finds the nearest directory holding a *.TAMws file, starting at the given
 * directory or a file's containing directory and walking up through parents. The first match's
 * full path becomes the output, and it stays null when nothing is found. Caught file-system errors
 * are logged and end the search, and the task fails only when an error was logged.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Melbenex.Tama.Compiler.MSBuild {

  public sealed class RetrieveWorkspace : Task {

    [Required]
    public string Path { get; set; }

    [Output]
    public string WorkspaceDirectory { get; private set; }

    public override bool Execute() {
      // Reset so that a reused task instance does not report a previous result.
      WorkspaceDirectory = null;

      var path = Path;

      if (path != null) {
        DirectoryInfo directoryInfo;
        // A path that names neither an existing file nor a directory leaves nothing to search, and
        // the task still succeeds.
        if (File.Exists(path)) {
          try {
            directoryInfo = new FileInfo(path).Directory;
          }
          catch (System.Security.SecurityException exception) {
            directoryInfo = null;
            Log.LogErrorFromException(exception);
          }
          catch (UnauthorizedAccessException exception) {
            directoryInfo = null;
            Log.LogErrorFromException(exception);
          }
          catch (PathTooLongException exception) {
            directoryInfo = null;
            Log.LogErrorFromException(exception);
          }
        }
        else if (Directory.Exists(path)) {
          try {
            directoryInfo = new DirectoryInfo(path);
          }
          catch (System.Security.SecurityException exception) {
            directoryInfo = null;
            Log.LogErrorFromException(exception);
          }
          catch (PathTooLongException exception) {
            directoryInfo = null;
            Log.LogErrorFromException(exception);
          }
        }
        else
          directoryInfo = null;

        if (directoryInfo != null) {
          // Stops at the first directory with a match, or when Parent returns null above the root,
          // or when an exception clears directoryInfo.
          do {
            try {
              if (directoryInfo.GetFiles("*.TAMws", SearchOption.TopDirectoryOnly).Length > 0)
                WorkspaceDirectory = directoryInfo.FullName;
              else
                directoryInfo = directoryInfo.Parent;
            }
            catch (System.Security.SecurityException error) {
              directoryInfo = null;
              Log.LogErrorFromException(error);
            }
            catch (DirectoryNotFoundException error) {
              directoryInfo = null;
              Log.LogErrorFromException(error);
            }
          } while (WorkspaceDirectory == null && directoryInfo != null);
        }
      }

      return !Log.HasLoggedErrors;
    }
  }
}
