/*
 * Drives the folder-removing installer through its install phases with a DIR_TO_DEL parameter,
 * passed the way the setup runtime passes it. One test checks that each of the four phases deletes
 * a nested tree. The other checks that a missing parameter, or a path that doesn't exist, deletes
 * nothing and throws nothing.
 */
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace Tests
{
    public class DeleteFolderTests
    {
        /// <summary>
        /// Hands DIR_TO_DEL on as the setup runtime does, its value as it was written.
        /// </summary>
        static DeleteFolder.DeleteFolder Installer(string aFolder = null)
        {
            var installer = new DeleteFolder.DeleteFolder();
            // A new InstallContext has empty Parameters, so calling without aFolder tests the
            // missing-parameter case.
            installer.Context = new InstallContext();
            if (aFolder != null)
            {
                installer.Context.Parameters["DIR_TO_DEL"] = aFolder;
            }
            return installer;
        }

        static string NestedTree()
        {
            string root = Path.Combine(Path.GetTempPath(), "Folder" + Path.GetRandomFileName());
            // Files at two depths make the delete recursive, not the removal of an empty folder.
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllText(Path.Combine(root, "a", "b", "f.txt"), "x");
            File.WriteAllText(Path.Combine(root, "g.txt"), "x");
            return root;
        }

        [Fact]
        public void EachPhaseRemovesTheNamedTree()
        {
            foreach (string phase in new[] { "Install", "Commit", "Rollback", "Uninstall" })
            {
                string root = NestedTree();
                var installer = Installer(root);
                // Each phase method is called by name through reflection, with an empty
                // saved-state Hashtable as its argument.
                typeof(DeleteFolder.DeleteFolder).GetMethod(phase).Invoke(installer, new object[] { new Hashtable() });
                Assert.False(Directory.Exists(root), phase);
            }
        }

        [Fact]
        public void MissingOrAbsentFolderLeavesEverything()
        {
            string root = NestedTree();
            Installer().Install(new Hashtable());
            // A path under root that was never created must leave root and its files in place.
            Installer(Path.Combine(root, "none")).Uninstall(new Hashtable());
            Assert.True(File.Exists(Path.Combine(root, "a", "b", "f.txt")));
            Directory.Delete(root, true);
        }
    }
}
