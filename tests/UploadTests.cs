/*
 * Checks that a file upload posts the file to the import server, leaves it in place when the
 * server refuses, moves it into LastTx when accepted, and that Prepare empties LastTx.
 */
using System.IO;

using Xunit;

namespace VNExtConnector.Tests
{
    public class UploadTests
    {
        [Fact]
        public void Transfer_PostsTheFileAndMovesItToLastTx_UnlessRefused()
        {
            using (ImportServer server = new ImportServer())
            using (TestConnector folder = new TestConnector())
            {
                folder.Config.Settings.VIZORURL = server.Url;
                string output = folder.Config.OutputPath;
                string file = Path.Combine(output, "users 1.xml");
                File.WriteAllText(file, "<rows/>");
                ExtSystemFileTx fileTx = new ExtSystemFileTx(folder.Config.Settings, output);

                server.Status = 500;
                Assert.False(fileTx.Transfer(file, "Import Users"));
                Assert.True(File.Exists(file));

                server.Status = 200;
                Assert.True(fileTx.Transfer(file, "Import Users"));
                // Index 1 because the refused attempt was recorded first; the import folder name
                // goes in ImpID and the file name, space included, in FN.
                Assert.Equal(("Import Users", "users 1.xml", "<rows/>"), server.Received[1]);
                Assert.False(File.Exists(file));
                Assert.True(File.Exists(Path.Combine(output, "LastTx", "users 1.xml")));

                fileTx.Prepare();
                Assert.Empty(Directory.GetFiles(Path.Combine(output, "LastTx")));
            }
        }
    }
}
