/*
 * Runs the built gmd.dll as a child process against files in a temporary folder and checks its
 * console output and the files it writes. The Gmd helper builds the expected binary form byte by
 * byte. The same bytes are used as input for extraction and as the expected result of insertion.
 * Sample and SampleText pair one binary with its expected text form, so extraction and insertion
 * are both checked against one source.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace gmd.Tests
{
    // Runs the built gmd.dll as a user would, in a fresh temporary folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, and
        /// Dispose deletes it recursively afterwards.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("gmd-test-").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Run(params string[] args)
        {
            // Only standard output is captured, so every asserted message, errors included, must
            // be printed there.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "gmd.dll"));
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            using (Process p = Process.Start(psi))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        // A GMD file as Extract reads it; a null label is an index with no record.
        private static byte[] Gmd(uint language, uint firstOffset, params (string label, string text)[] messages)
        {
            const string keyfield = "fjfajfahajra;tira9tgujagjjgajgoa";
            const string keystart = "mva;eignhpe/dfkfjgp295jtugkpejfu";
            byte[] text = messages.SelectMany(m => Encoding.UTF8.GetBytes(m.text + "\0")).ToArray();
            // Each text byte is XORed with both key strings at position i % 32. Because XOR undoes
            // itself, Extract can reverse it with the same keys.
            for (int i = 0; i < text.Length; i++)
                text[i] = (byte)(text[i] ^ keyfield[i % 32] ^ keystart[i % 32]);
            // Unlabeled messages keep their slot in the message count and the text block, but get
            // no index record. For Sample this keeps indices 0 and 2.
            var labeled = messages.Select((m, i) => (index: (uint)i, m.label)).Where(m => m.label != null).ToList();

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(Encoding.ASCII.GetBytes("GMD\0"));
            bw.Write(0x00010201u);
            bw.Write(language);
            bw.Write(7u);
            bw.Write(0u);
            // For Sample these three fields are 2 labeled records, 3 messages, and 9 label bytes
            // (HELLO plus a terminator is 6, JP plus a terminator is 3).
            bw.Write((uint)labeled.Count);
            bw.Write((uint)messages.Length);
            bw.Write((uint)labeled.Sum(m => m.label.Length + 1));
            bw.Write((uint)text.Length);
            // The literal 3 is an int, so it is written as four bytes.
            bw.Write(3);
            bw.Write(Encoding.ASCII.GetBytes("msg\0"));
            // Each label's offset advances by its length plus the terminator. With a first offset
            // of 0x1000, HELLO gets 0x1000 and JP gets 0x1006.
            uint offset = firstOffset;
            foreach (var m in labeled)
            {
                bw.Write(m.index);
                bw.Write(offset);
                offset += (uint)m.label.Length + 1;
            }
            foreach (var m in labeled)
                bw.Write(Encoding.ASCII.GetBytes(m.label + "\0"));
            bw.Write(text);
            return ms.ToArray();
        }

        private static readonly (string, string)[] Sample =
        {
            ("HELLO", "Hello\r\nworld"),
            (null, "gap"),
            ("JP", "こんにちは"),
        };

        /// <summary>
        /// The first offset and the field written as 7 reappear in the header as {4096} and {7}.
        /// The null label prints as NO_LABEL, and "\r\n" inside a message is kept verbatim.
        /// </summary>
        private const string SampleText =
            "{msg}\n{4096}\n{7}\n\n" +
            "[0:HELLO]\nHello\r\nworld{end}\n\n" +
            "[1:NO_LABEL]\ngap{end}\n\n" +
            "[2:JP]\nこんにちは{end}\n\n";

        [Fact]
        public void NoArgumentsPrintsTitleAndUsage()
        {
            string output = Run();

            Assert.Contains("GMD file extractor/inserter", output);
            Assert.Contains("gmd -e file1 [file2 ...]", output);
            Assert.Contains("gmd -i -header=%s file1 [file2 ...]", output);
            Assert.Contains("'header' can be either 'eng' or 'jap'.", output);
        }

        [Fact]
        public void ExtractWritesTextFileForEachGmd()
        {
            // Two files check that one run handles several inputs. The second file's first offset
            // of 0x20 shows up as {32}.
            File.WriteAllBytes(PathOf("a.gmd"), Gmd(1, 0x1000, Sample));
            File.WriteAllBytes(PathOf("b.gmd"), Gmd(1, 0x20, ("ONE", "one")));

            string output = Run("-e", "a.gmd", "b.gmd");

            Assert.Contains(" - Extracting b.gmd", output);
            Assert.Equal(SampleText, File.ReadAllText(PathOf("a.txt")));
            Assert.Equal("{msg}\n{32}\n{7}\n\n[0:ONE]\none{end}\n\n", File.ReadAllText(PathOf("b.txt")));
        }

        [Fact]
        public void InsertGivesBackTheGmdWithTheChosenLanguage()
        {
            File.WriteAllText(PathOf("a.txt"), SampleText);

            Run("-i", "-header=eng", "a.txt");
            Assert.Equal(Gmd(1, 0x1000, Sample), File.ReadAllBytes(PathOf("a.newgmd")));

            // The second run overwrites a.newgmd. With jap the language field becomes 0 instead of
            // 1, and every other byte stays the same.
            Run("-i", "-header=jap", "a.txt");
            Assert.Equal(Gmd(0, 0x1000, Sample), File.ReadAllBytes(PathOf("a.newgmd")));
        }

        [Fact]
        public void UnlabeledFirstAndLastMessagesRoundTrip()
        {
            byte[] gmd = Gmd(1, 0x1000, (null, "first"), ("A", "a"), ("B", "b"), (null, "last"));
            File.WriteAllBytes(PathOf("edge.gmd"), gmd);

            Run("-e", "edge.gmd");
            Assert.Equal(
                "{msg}\n{4096}\n{7}\n\n[0:NO_LABEL]\nfirst{end}\n\n[1:A]\na{end}\n\n" +
                "[2:B]\nb{end}\n\n[3:NO_LABEL]\nlast{end}\n\n",
                File.ReadAllText(PathOf("edge.txt")));

            Run("-i", "-header=eng", "edge.txt");
            Assert.Equal(gmd, File.ReadAllBytes(PathOf("edge.newgmd")));
        }

        [Fact]
        public void ErrorsAreReported()
        {
            Assert.Contains("Not enough arguments.", Run("-e"));
            Assert.Contains("Mode not recognized.", Run("-x", "a.gmd"));
            Assert.Contains("You must specify a 'header' option when inserting.", Run("-i", "a.txt"));

            File.WriteAllText(PathOf("plain.gmd"), "not a gmd file");
            Assert.Contains("File is not GMD.", Run("-e", "plain.gmd"));
            // When the magic check fails, no text file is left behind.
            Assert.False(File.Exists(PathOf("plain.txt")));

            // The first line lacks the braces around the internal name.
            File.WriteAllText(PathOf("noname.txt"), "msg\n{0}\n{0}\n\n");
            Assert.Contains("Expected internal file name in line", Run("-i", "-header=eng", "noname.txt"));

            // The record text has no preceding [index:label] line.
            File.WriteAllText(PathOf("nolabel.txt"), "{msg}\n{0}\n{0}\n\ntext{end}\n");
            Assert.Contains("Expected label in line", Run("-i", "-header=eng", "nolabel.txt"));
        }
    }
}
