// Stand-in for Microsoft.WindowsAPICodePack.Shell (not served): KnownFolderHelper.FromKnownFolderId
// and the ShellObject members called. The Apps folder ({1e87508d-89c2-42f0-8a7e-645a0f50ca58}) is
// listed from the start-menu program shortcuts of the user and of all users (no shell namespace
// here); any other known folder id is refused as by the shell. No icon extraction: Thumbnail.Bitmap is null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public interface IKnownFolder : IEnumerable<ShellObject>
    {
    }

    public static class KnownFolderHelper
    {
        private static readonly Guid AppsFolder = new Guid("{1e87508d-89c2-42f0-8a7e-645a0f50ca58}");

        public static IKnownFolder FromKnownFolderId(Guid knownFolderId)
        {
            if (knownFolderId != AppsFolder)
            {
                throw new ArgumentException("The given known folder id is not supported.", nameof(knownFolderId));
            }
            return new StartMenuAppsFolder();
        }

        private sealed class StartMenuAppsFolder : IKnownFolder
        {
            public IEnumerator<ShellObject> GetEnumerator()
            {
                var roots = new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData }
                    .Select(f => Path.Combine(Environment.GetFolderPath(f), "Microsoft", "Windows", "Start Menu", "Programs"))
                    .Where(Directory.Exists);
                return roots.SelectMany(r => Directory.EnumerateFiles(r, "*.*", SearchOption.AllDirectories))
                    .Where(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new ShellObject(Path.GetFileNameWithoutExtension(f), f))
                    .GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public class ShellObject
    {
        public ShellObject(string name, string parsingName)
        {
            Name = name;
            ParsingName = parsingName;
        }

        public string Name { get; }
        public string ParsingName { get; }
        public ShellThumbnail Thumbnail { get; } = new ShellThumbnail();
    }

    public class ShellThumbnail
    {
        public Bitmap Bitmap => null;
    }
}
