/*
 * Deletes the directory tree named by the DIR_TO_DEL installer context parameter during every
 * installer phase. Install, Commit, Rollback and Uninstall each run the base step first, then pass
 * the parameter to doAction. doAction checks that the directory exists and hands it to the
 * recursive deleteDir. If the path does not exist, nothing is deleted.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;

namespace DeleteFolder
{
    [System.ComponentModel.RunInstaller(true)]
    public class DeleteFolder : System.Configuration.Install.Installer
    {
        System.ComponentModel.IContainer components;

        public DeleteFolder()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            doAction(Context.Parameters["DIR_TO_DEL"]);
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            doAction(Context.Parameters["DIR_TO_DEL"]);
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
            doAction(Context.Parameters["DIR_TO_DEL"]);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            doAction(Context.Parameters["DIR_TO_DEL"]);
        }

        public void doAction(string pathConfig)
        {
            // If the parameter is missing, the indexer yields null and Directory.Exists returns
            // false, so the call does nothing.
            if (Directory.Exists(pathConfig))
            {
                DirectoryInfo directoryInf = new DirectoryInfo(pathConfig);

                deleteDir(directoryInf);
            }
        }

        public void deleteDir(DirectoryInfo aDir)
        {
            // Subdirectories are removed depth-first before this directory's own files, so each
            // level is empty when its turn comes.
            var subDirs = aDir.GetDirectories();

            foreach (var subDir in subDirs)
            {
                deleteDir(subDir);
            }
            {
                var files = aDir.GetFiles();
                foreach (var file in files)
                {
                    file.Delete();
                }

                // By now the directory has no files or subdirectories left, so the non-recursive
                // Delete can succeed.
                aDir.Delete();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }
    }
}
