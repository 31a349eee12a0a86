/*
 * Moves RealTimeTranslator_*.log files into a destination directory, then deletes the emptied
 * source directory. HasLink checks each directory on a path, up to the root, for a reparse point,
 * and any hit stops the work. I/O and access errors are swallowed, so a failed step leaves its
 * files in place.
 */
namespace RealTimeTranslator.Core.Services;

internal static class LegacyLogMigration {
  internal static void Move(string sourceDirectory, string destinationDirectory) {
    try {
      if (!Directory.Exists(sourceDirectory) || HasLink(sourceDirectory) ||
          HasLink(destinationDirectory)) {
        return;
      }
      Directory.CreateDirectory(destinationDirectory);
      if (HasLink(destinationDirectory)) {
        return;
      }
      foreach (string source in Directory.EnumerateFiles(
                 sourceDirectory, "RealTimeTranslator_*.log")) {
        try {
          string fileName = Path.GetFileName(source);
          if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) {
            continue;
          }
          // The open stream makes a file held for writing elsewhere fail here and be skipped,
          // while FileShare.Delete still lets the move run.
          using (new FileStream(source, FileMode.Open, FileAccess.Read,
                                FileShare.Read | FileShare.Delete)) {
            string destination = Path.Combine(destinationDirectory, fileName);
            if (File.Exists(destination)) {
              // On a name clash a GUID suffix is added, for example
              // RealTimeTranslator_a_legacy_<32 hex digits>.log, so no existing file is
              // overwritten.
              destination = Path.Combine(destinationDirectory,
                $"{Path.GetFileNameWithoutExtension(fileName)}_legacy_{Guid.NewGuid():N}.log");
            }
            File.Move(source, destination);
          }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
      // The delete is not recursive, so any skipped file makes it throw an IOException, which is
      // swallowed.
      Directory.Delete(sourceDirectory);
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {
    }
  }

  internal static void RemoveEmptyDirectory(string directory) {
    try {
      if (Directory.Exists(directory) && !HasLink(directory)) {
        Directory.Delete(directory);
      }
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {
    }
  }

  private static bool HasLink(string path) {
    // Path parts that do not exist yet are ignored, so a destination that has not been created can
    // still pass.
    for (var info = new DirectoryInfo(Path.GetFullPath(path)); info != null; info = info.Parent) {
      try {
        if ((File.GetAttributes(info.FullName) & FileAttributes.ReparsePoint) != 0) {
          return true;
        }
      } catch (FileNotFoundException) {
      } catch (DirectoryNotFoundException) {
      }
    }
    return false;
  }
}
