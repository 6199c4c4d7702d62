/*
 * Runs the add-in end to end through Session, which starts the stub host on a new temporary
 * project folder and returns what the host prints for each typed line. Lines starting with CMD go
 * to the command window as the add-in's commands, and lines starting with dte: are navigated in
 * the tool window's browser. The printed text is the tool window's page, an "opened" notice, a
 * menu listing or an error line. The tests check these against menus, HTML tables, diffs and files
 * left on disk.
 */
using System.IO;
using Microsoft.VisualStudio.CommandBars;
using Xunit;

namespace WebReports8.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Command names below are typed after this prefix, followed by the command's arguments.
        /// </summary>
        private const string CMD = "WebReports8.Connect.";

        [Fact]
        public void LoadPutsTheCommandsOnTheMenusAndUnloadRemovesThem()
        {
            using (Session s = new Session())
            {
                // The menu listing indents a popup's items by two spaces under its caption, so
                // Tools holds two popups, of four and three commands; carriage returns are
                // stripped so the expected text fits either line ending.
                Assert.Equal("Diff Tools\n  File Differences\n  Make Patch\n  Folder Differences\n  Xslt Transformation\n"
                    + "Web Reports\n  File Types\n  Oldest files\n  Recently changed files\n", s.Run("menu Tools").Replace("\r", ""));
                Assert.Equal("File Differences\nMake Patch\nXslt Transformation\nBackup\n", s.Run("menu Item").Replace("\r", ""));
                Assert.Contains("Open Folder", s.Run("menu Web Folder"));

                // Visual Studio keeps what an add-in leaves on its menus when it shuts down.
                CommandBars closed = (CommandBars)s.Host.DTE.CommandBars;
                // The variable closed keeps the first host's command bars. Once Restart shuts that
                // host down, its Tools and Item bars must be empty, so the add-in takes its
                // controls off at shutdown, and the new host gets them again.
                s.Restart();
                Assert.Empty(closed["Tools"].Controls);
                Assert.Empty(closed["Item"].Controls);
                Assert.Contains("Oldest files", s.Run("menu Tools"));

                // After unload the menus print nothing, and the command fails, so Host.Line prints
                // a line starting with error:.
                s.Run("unload");
                Assert.Equal("", s.Run("menu Tools") + s.Run("menu Web Item") + s.Run("menu Folder"));
                Assert.StartsWith("error:", s.Run(CMD + "Oldest"));
            }
        }

        [Fact]
        public void OldestAndNewestListFiftyOfSixtyFilesWithWorkingLinks()
        {
            using (Session s = new Session())
            {
                // Index 0 stays null so that files[i] is f{i}.txt. File i is dated i days on, so
                // f1 is the oldest and f60 the newest, and even numbers go into sub.
                string[] files = new string[61];
                for (int i = 1; i <= 60; i++) files[i] = s.Write((i % 2 == 0 ? "sub/" : "") + "f" + i + ".txt", "line 1\nline 2\nline 3\n", i);
                // hidden.txt is dated day 0, older than every other file, so unless the _skip
                // folder is left out it would push f50 off the oldest fifty.
                s.Write("_skip/hidden.txt", "", 0);

                string oldest = s.Run(CMD + "Oldest");
                // Exactly f1 to f50 (days 1 to 50) must be listed; each full path is matched as
                // whole link text between > and <.
                for (int i = 1; i <= 60; i++) Assert.Equal(i <= 50, oldest.Contains(">" + files[i] + "<"));
                Assert.DoesNotContain("hidden", oldest);
                // f50 (day 50) must come before f1 (day 1) on the page.
                Assert.True(oldest.IndexOf(files[50] + "<") < oldest.IndexOf(files[1] + "<"));

                // With a folder argument only sub's thirty even files count, and all fit within
                // fifty, so every one is listed.
                string inSub = s.Run(CMD + "Newest " + s.Folder + "sub");
                for (int i = 1; i <= 60; i++) Assert.Equal(i % 2 == 0, inSub.Contains(">" + files[i] + "<"));
                string newest = s.Run(CMD + "Newest");
                // Without one, the newest fifty are f11 to f60 (days 11 to 60), and f60 must come
                // before f11.
                for (int i = 1; i <= 60; i++) Assert.Equal(i > 10, newest.Contains(">" + files[i] + "<"));
                Assert.True(newest.IndexOf(files[60] + "<") < newest.IndexOf(files[11] + "<"));

                // dte:back returns from the newest page to the sub page, and dte:reload shows that
                // same page again.
                Assert.Equal(inSub, s.Run("dte:back"));
                Assert.Equal(inSub, s.Run("dte:reload"));
                Assert.Equal("opened " + files[7] + " at line 3, column 1\n", s.Run("dte:file?file=" + files[7] + "&line=3").Replace("\r", ""));
                s.Run(CMD + "Option BackupFolder " + s.Folder + "_backup");
                // f8 lies in sub, and its copy keeps that path below the backup folder, as
                // _backup/sub/f8.txt.
                Assert.Contains("was copied", s.Run("dte:backup?file=" + files[8]));
                Assert.True(File.Exists(s.Folder + "_backup/sub/f8.txt"));
            }
        }

        [Fact]
        public void FileTypesCountsEachExtensionWithASliceEach()
        {
            using (Session s = new Session())
            {
                // Five files in four folders: two .cs, one .htm, one .txt and one without an
                // extension, counted over the whole tree.
                s.Write("a.cs", "");
                s.Write("x/b.cs", "");
                s.Write("x/y/c.htm", "");
                s.Write("z/d.txt", "");
                s.Write("z/readme", "");

                string page = s.Run(CMD + "FileByType");
                Assert.Contains("xmlns:svg='http://www.w3.org/2000/svg'", page);
                // The expected order puts .cs with 2 first; the three ties follow in ordinal
                // string order, where '(' sorts before '.'.
                Assert.Contains("<tr><td>.cs</td><td>2</td></tr>\n<tr><td>(no extension)</td><td>1</td></tr>\n<tr><td>.htm</td><td>1</td></tr>\n<tr><td>.txt</td><td>1</td></tr>", page.Replace("\r", ""));
                // Splitting on "<svg:path" gives one more piece than there are paths, so this
                // checks for four slices, one per row.
                Assert.Equal(4, page.Split(new[] { "<svg:path" }, System.StringSplitOptions.None).Length - 1);
            }
        }

        private static void WritePair(Session s, string newName, string oldName)
        {
            // Old holds a to m, 13 lines; new changes c to C, drops e and adds n, again 13 lines.
            // The diff and patch tests expect exactly these three changes.
            s.Write(oldName, "a\nb\nc\nd\ne\nf\ng\nh\ni\nj\nk\nl\nm\n");
            s.Write(newName, "a\nb\nC\nd\nf\ng\nh\ni\nj\nk\nl\nm\nn\n");
        }

        [Fact]
        public void DiffShowsEachLineWithItsNumberAndClass()
        {
            using (Session s = new Session())
            {
                WritePair(s, "new.txt", "old.txt");

                // Paths are wrapped in single quotes, the new file first, then the old.
                string page = s.Run(CMD + "Diff '" + s.Folder + "new.txt' '" + s.Folder + "old.txt'");
                Assert.Contains("<td>2</td><td>b</td></tr>\n<tr class='code'><td class='del'>(3)</td><td class='del'>c</td></tr>\n"
                    + "<tr class='code'><td class='ins'>3</td><td class='ins'>C</td></tr>\n<tr class='code'><td>4</td><td>d</td></tr>\n"
                    + "<tr class='code'><td class='del'>(5)</td><td class='del'>e</td></tr>\n<tr class='code'><td>5</td><td>f</td></tr>", page);
                Assert.Contains("<td>12</td><td>m</td></tr>\n<tr class='code'><td class='ins'>13</td><td class='ins'>n</td></tr>\n</table>", page);

                // Copying old over new through the link leaves the two files equal.
                s.Run("dte:copy?src=" + s.Folder + "old.txt&dest=" + s.Folder + "new.txt");
                Assert.Equal(File.ReadAllText(s.Folder + "old.txt"), File.ReadAllText(s.Folder + "new.txt"));
            }
        }

        [Fact]
        public void MakePatchGivesTheUnifiedDiff()
        {
            using (Session s = new Session())
            {
                WritePair(s, "new.txt", "old.txt");

                string page = s.Run(CMD + "MakePatch " + s.Folder + "new.txt " + s.Folder + "old.txt").Replace("\r", "");
                // The header names old with --- and new with +++. The first hunk spans old 1-8 and
                // new 1-7: changes at old 3 and 5, with three context lines after, up to h. The
                // second spans old 11-13 (k, l, m) and new 10-13 with n added; old i and j at 9-10
                // lie in neither.
                Assert.Contains("<pre>--- " + s.Folder + "old.txt\n+++ " + s.Folder + "new.txt\n"
                    + "@@ -1,8 +1,7 @@\n a\n b\n-c\n+C\n d\n-e\n f\n g\n h\n@@ -11,3 +10,4 @@\n k\n l\n m\n+n\n</pre>", page);

                // A file compared with itself gives the two headers and no hunk.
                page = s.Run(CMD + "MakePatch " + s.Folder + "old.txt " + s.Folder + "old.txt").Replace("\r", "");
                Assert.Contains("<pre>--- " + s.Folder + "old.txt\n+++ " + s.Folder + "old.txt\n</pre>", page);
            }
        }

        [Fact]
        public void DiffFolderShowsEveryStateAndItsLinksWork()
        {
            using (Session s = new Session())
            {
                // The two folders hold one entry in each state: x.txt changed, eq.txt equal,
                // added.txt only new, gone.txt only old, and sub in both, where a.txt differs;
                // old/.svn must not be listed.
                WritePair(s, "new/x.txt", "old/x.txt");
                s.Write("new/eq.txt", "same");
                s.Write("old/eq.txt", "same");
                s.Write("new/added.txt", "n");
                s.Write("old/gone.txt", "o");
                s.Write("new/sub/a.txt", "1");
                s.Write("old/sub/a.txt", "2");
                s.Write("old/.svn/entries", "");
                string n = s.Folder + "new", o = s.Folder + "old";

                string page = s.Run(CMD + "DiffFolder " + n + " " + o);
                Assert.Contains("<tr><td>added.txt</td><td>only in the new folder</td><td></td></tr>", page);
                Assert.Contains("<tr><td>eq.txt</td><td>equal</td><td></td></tr>", page);
                Assert.Contains("<tr><td>gone.txt</td><td>only in the old folder</td>", page);
                Assert.Contains("<tr><td>x.txt</td><td>changed</td>", page);
                Assert.Contains("<tr><td>sub</td><td>folder in both</td>", page);
                Assert.DoesNotContain(".svn", page);
                // The page links to the old folder with its path URL-encoded.
                Assert.Contains("dte:folder?folder=" + System.Web.HttpUtility.UrlEncode(o), page);

                Assert.Contains("<td class='del'>(3)</td>", s.Run("dte:diff?new=" + n + "/x.txt&old=" + o + "/x.txt"));
                Assert.Contains("<tr><td>a.txt</td><td>changed</td>", s.Run("dte:difffolder?new=" + n + "/sub&old=" + o + "/sub"));
                // Two backs return from the sub page through the x.txt diff to the top comparison;
                // the copy then shows that page again with gone.txt now equal.
                s.Run("dte:back");
                s.Run("dte:back");
                Assert.Contains("<tr><td>gone.txt</td><td>equal</td>", s.Run("dte:copy?src=" + o + "/gone.txt&dest=" + n + "/gone.txt"));
            }
        }

        [Fact]
        public void BaseVersionIsTheCopyBelowTheBaseFolderOrTheSvnPristineCopy()
        {
            using (Session s = new Session())
            {
                // The base copy sits at _base/web/x.txt, the same relative path as web/x.txt; the
                // svn pristine copy holds other text, just a and b.
                WritePair(s, "web/x.txt", "_base/web/x.txt");
                s.Write("web/.svn/text-base/x.txt.svn-base", "a\nb\n");
                s.Run(CMD + "Option baseversionfolder " + s.Folder + "_base");
                // Diff and DiffFolder given no arguments work on this selection.
                s.Run("select " + s.Folder + "web/x.txt");

                Assert.Contains("compared to <a href='dte:file?file=" + System.Web.HttpUtility.UrlEncode(s.Folder + "_base/web/x.txt"), s.Run(CMD + "Diff"));

                // With svnmode on, Diff compares against .svn/text-base/x.txt.svn-base instead.
                s.Run(CMD + "Option svnmode true");
                Assert.Contains("x.txt.svn-base</a></h3>", s.Run(CMD + "Diff"));

                // Selecting the web folder, DiffFolder must find x.txt changed.
                s.Run("select " + s.Folder + "web");
                Assert.Contains("<tr><td>x.txt</td><td>changed</td>", s.Run(CMD + "DiffFolder"));
            }
        }

        [Fact]
        public void XsltShowsThePageOrItsSourceAndPointsAtErrors()
        {
            using (Session s = new Session())
            {
                // The stylesheet turns each item into an li inside one ul.
                string xslt = s.Write("t.xslt", "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
                    + "<xsl:output method='html'/><xsl:template match='/'><ul><xsl:for-each select='items/item'><li><xsl:value-of select='.'/></li>"
                    + "</xsl:for-each></ul></xsl:template></xsl:stylesheet>");
                string xml = s.Write("i.xml", "<items><item>one</item><item>two</item></items>");
                string bad = s.Write("bad.xslt", "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>\n"
                    + "<xsl:template match='/'>\n  <html></body>\n</xsl:template></xsl:stylesheet>");

                Assert.Contains("<li>two</li>", s.Run(CMD + "XsltTransform " + xslt + " " + xml + " html"));
                // html=false shows the result as escaped source; html=true shows it as a page.
                Assert.Contains("&lt;li&gt;two&lt;/li&gt;", s.Run("dte:transform?xslt=" + xslt + "&xml=" + xml + "&html=false"));
                Assert.Contains("<li>two</li>", s.Run("dte:transform?xslt=" + xslt + "&xml=" + xml + "&html=true"));

                string error = s.Run(CMD + "XsltTransform " + bad + " " + xml);
                string link = "dte:file?file=" + System.Web.HttpUtility.UrlEncode(bad) + "&line=3&pos=11";
                Assert.Contains("<a href='" + link + "'>Goto Error</a>", error);
                Assert.Equal("opened " + bad + " at line 3, column 11\n", s.Run(link).Replace("\r", ""));
            }
        }

        [Fact]
        public void BackupCopiesBelowTheStoredFolderKeptAcrossRestarts()
        {
            using (Session s = new Session())
            {
                string file = s.Write("pages/a.aspx", "a");
                s.Run(CMD + "Option BackupFolder " + s.Folder + "_backup");
                // Restart closes the host and loads the add-in again, so the option must have been
                // stored.
                s.Restart();

                Assert.Contains("<tr><td>BackupFolder</td><td>" + s.Folder + "_backup</td></tr>", s.Run(CMD + "Option"));
                // The copy keeps the relative path pages/a.aspx below the backup folder.
                Assert.Contains("<p>" + file + " was copied to " + s.Folder + "_backup/pages/a.aspx.</p>", s.Run(CMD + "Backup '" + file + "'"));
                Assert.Equal("a", File.ReadAllText(s.Folder + "_backup/pages/a.aspx"));
                // A missing file gives a message on the page, not an error line.
                Assert.Contains("The file does not exist", s.Run(CMD + "Backup '" + s.Folder + "none.txt'"));
            }
        }
    }
}
