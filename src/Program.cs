/*
 * Converts binary GMD message files to editable UTF-8 text and back. Main picks a mode from the
 * first argument and runs Extract or Insert on each remaining path in turn. The two methods mirror
 * one header layout, so an extracted file that is inserted again keeps its field order. Extract
 * reads the header, a sparse index-to-offset table and a block of zero-terminated label names,
 * then decodes the message block with xor_cipher and writes one bracketed entry per message.
 * Insert parses that text, rebuilds the label table from the stored first offset and reapplies
 * xor_cipher.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace gmd
{
    internal class Program
    {
        static void Main(string[] args)
        {
            Title();

            int i;

            int argc = args.Length;
            if (argc == 0) {
                Usage();
                return;
            }

            // With exactly one argument, a mode given without files, the program reaches this
            // branch.
            if (argc < 2) {
                Console.WriteLine("Not enough arguments.");
                Usage();
                return;
            }

            string mode = args[0];
            i = 1;

            if (mode == "-e") {
                //extract
                for (; i < argc; i++) {
                    Console.WriteLine(" - Extracting " + args[i]);
                    Extract(args[i]);
                }
                return;
            } else if (mode == "-i") {
                //insert
                string param = args[1];

                // Contains is used, so the option is accepted wherever "-header=" appears inside
                // the second argument.
                if (!param.Contains("-header=")) {
                    Console.WriteLine("You must specify a 'header' option when inserting.");
                    Usage();
                    return;
                }

                // The value "eng" gives 1, and any other value, including "jap", gives 0; Insert
                // writes it as the third header word.
                uint head = Convert.ToUInt32(param.Replace("-header=", "") == "eng");
                // File paths for insert start at args[2], after the header option.
                i++;

                for (; i < argc; i++) {
                    Console.WriteLine(" - Inserting " + args[i]);
                    Insert(args[i], head);
                }
                return;

            } else {
                Console.WriteLine("Mode not recognized.");
                Usage();
            }
        }

        private static void Title()
        {
            Console.WriteLine("Phoenix Wright - Dual Destinies (3DS) GMD file extractor/inserter");
            Console.WriteLine("By Brarerex");
        }

        private static void Usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine();
            Console.WriteLine("To extract text from GMD:");
            Console.WriteLine("   gmd -e file1 [file2 ...]");
            Console.WriteLine("   Extracted files will have extension .txt");
            Console.WriteLine();
            Console.WriteLine("To convert previously extracted text files back to GMD:");
            Console.WriteLine("   gmd -i -header=%s file1 [file2 ...]");
            Console.WriteLine("   Inserted files will have extension .newgmd");
            Console.WriteLine();
            Console.WriteLine("'header' can be either 'eng' or 'jap'.");
            Console.WriteLine();
        }

        private static void Extract(string filename)
        {
            Encoding enc = Encoding.UTF8;

            using (BinaryReader br = new BinaryReader(File.OpenRead(filename)))
            {
                // ReadChars uses the reader's default UTF-8, and Contains lets the fourth
                // signature byte be anything, such as the zero Insert writes.
                string sig = new string(br.ReadChars(4));

                if (!sig.Contains("GMD"))
                {
                    Console.WriteLine("File is not GMD.");
                    return;
                }

                // These eight bytes hold what Insert writes as the fixed second word and the
                // header flag h, so neither value is kept in the text file.
                br.ReadBytes(8);

                //GMD header
                uint unk = br.ReadUInt32();
                // This word is written back as 0 by Insert.
                br.ReadBytes(4);
                uint numLabels = br.ReadUInt32();
                uint textTotal = br.ReadUInt32();
                // This is the size of the label-name block, which Insert recomputes as
                // sumTotalLen.
                br.ReadBytes(4);
                uint textLength = br.ReadUInt32();

                //label header
                int lenName = br.ReadInt32();
                // The name is stored as a 32-bit length followed by its characters and one zero
                // byte, which the next line skips.
                string internalName = new string(br.ReadChars(lenName));
                br.ReadByte();

                //offset table
                uint[] offsetTable = new uint[textTotal];
                for (uint i = 0, r = 0; r < numLabels; i++, r++)
                {
                    uint n = br.ReadUInt32();
                    if (n != i)
                    {
                        for (; i != n; i++)
                        {
                            offsetTable[i] = 0;
                        }
                    }
                    // Index n is read before its offset; entries skipped between i and n stay 0,
                    // and the loop counter jumps to n so those slots are not read again. Each
                    // record is index then offset, eight bytes; there are numLabels records, and
                    // indexes after the last one stay 0.
                    offsetTable[n] = br.ReadUInt32();
                }

                //label index
                string[] labelTable = new string[textTotal];
                for (int i = 0; i < textTotal; i++)
                {
                    // Names are stored in index order, one per nonzero offset, so unlabeled slots
                    // read no bytes from the name block.
                    if (offsetTable[i] == 0)
                    {
                        labelTable[i] = "NO_LABEL";
                        continue;
                    }

                    labelTable[i] = readUntil(br, 0x00);
                }

                // After the last name the reader sits at the encrypted message block, whose size
                // came from the header.
                byte[] textRaw = br.ReadBytes(Convert.ToInt32(textLength));
                byte[] text = xor_cipher(textRaw);
                using (StreamWriter sw = new StreamWriter(File.Create(Path.ChangeExtension(filename, ".txt")), enc))
                {
                    // Insert reads these three brace lines by position, so their order must not
                    // change.
                    sw.WriteLine("{"+internalName+"}");
                    // Only the first labeled message's offset is kept; on insert the table is
                    // rebuilt by adding each label length plus one from this starting value.
                    sw.WriteLine("{"+Array.Find(offsetTable, o => o != 0)+"}");
                    sw.WriteLine("{"+unk+"}");
                    sw.WriteLine();

                    int cursor = 0;

                    // Messages are stored back to back and end with a zero byte, with one message
                    // for every index, including unlabeled ones. For example, decoded bytes
                    // "Hi\0Yo\0" give entry 0 "Hi" and entry 1 "Yo".
                    for (uint i = 0; i < textTotal; i++)
                    {
                        int count = 0;

                        int s = cursor;
                        sw.WriteLine("["+i+":"+labelTable[i]+"]");

                        while (text[cursor] != 0x00)
                        {
                            count++;
                            cursor++;
                        }

                        char[] characters = enc.GetChars(text, s, count);
                        sw.Write(characters);
                        // Steps past the zero terminator to the start of the next message.
                        cursor++;

                        // The tag goes on the same line as the last text line, which is what
                        // Insert strips.
                        sw.WriteLine("{end}");
                        sw.WriteLine();
                    }
                }
            }

        }

        private static void Insert(string filename, uint h)
        {
            Encoding enc = Encoding.UTF8;
            string inamebuf = "";
            uint initOffset = 0;
            uint unk = 0;

            byte[] crlf = { 0x0D, 0x0A };

            uint numItems = 0;
            uint lastIndex = 0;

            using (StreamReader sr = new StreamReader(File.OpenRead(filename), enc))
            {
                List<string> labelNames = new List<string>();
                List<uint> realLabels = new List<uint>();
                // Collects the plaintext of every message, which is encrypted only after the whole
                // file is parsed.
                MemoryStream stream = new MemoryStream();

                // Each header line only has to contain both braces; Substring then drops the first
                // and last character.
                inamebuf = sr.ReadLine();
                if (inamebuf.Contains("{") && inamebuf.Contains("}")) {
                    inamebuf = inamebuf.Substring(1, inamebuf.Length - 2);
                } else {
                    Console.WriteLine("Expected internal file name in line ");
                    Console.WriteLine(inamebuf);
                    return;
                }

                string ooffsetbuf = sr.ReadLine();
                if (ooffsetbuf.Contains("{") && ooffsetbuf.Contains("}")) {
                    initOffset = Convert.ToUInt32(ooffsetbuf.Substring(1, ooffsetbuf.Length - 2));
                } else {
                    Console.WriteLine("Expected initial offset in line ");
                    Console.WriteLine(ooffsetbuf);
                    return;
                }

                string unkbuf = sr.ReadLine();
                if (unkbuf.Contains("{") && unkbuf.Contains("}")) {
                    unk = Convert.ToUInt32(unkbuf.Substring(1, unkbuf.Length - 2));
                    // Consumes the blank line that Extract writes after the header.
                    sr.ReadLine(); //empty line
                } else {
                    Console.WriteLine("Expected header value 'unknown' in line ");
                    Console.WriteLine(unkbuf);
                    return;
                }

                while (!sr.EndOfStream)
                {
                    string buf = sr.ReadLine();
                    if (buf.Contains("[") && buf.Contains("]"))
                    {
                        // For example, "[3:LABEL]" becomes "3:LABEL", which gives index 3 and name
                        // LABEL. Only the text before any second colon is kept as the name.
                        buf = buf.Substring(1, buf.Length - 2);
                        uint i = Convert.ToUInt32(buf.Split(':')[0]);
                        string s = buf.Split(':')[1];
                        if (s != "NO_LABEL")
                        {
                            realLabels.Add(i);
                            labelNames.Add(s);
                            numItems++;
                        }
                        // The index of the final entry sets the total count written later, so
                        // entries must stay in the ascending order Extract produced.
                        lastIndex = i;
                        buf = sr.ReadLine();
                        // Every line of a multi-line message is joined to the next with CR LF.
                        while (!buf.Contains("{end}"))
                        {
                            byte[] bytes = enc.GetBytes(buf);
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Write(crlf, 0, crlf.Length);
                            buf = sr.ReadLine();
                        }
                        // For example, lines "Hello" and "World{end}" store "Hello\r\nWorld"
                        // followed by a zero byte. The last five characters are assumed to be the
                        // tag.
                        buf = buf.Substring(0, buf.Length - 5); //remove {end} tag
                        byte[] bytesbuf = enc.GetBytes(buf);
                        stream.Write(bytesbuf, 0, bytesbuf.Length);
                        stream.WriteByte(0x00);
                        sr.ReadLine(); //blank line
                    }
                    else
                    {
                        Console.WriteLine("Expected label in line ");
                        Console.WriteLine(buf);
                        return;
                    }
                }

                byte[] text = stream.ToArray();
                byte[] cipher = xor_cipher(text);
                uint textLength = Convert.ToUInt32(cipher.Length);
                string[] labelNameArray = labelNames.ToArray();

                uint sumTotalLen = 0;

                // Adds each name's character count plus its zero terminator. For example, names
                // "AB" and "CDE" give 3 + 4 = 7.
                for (uint i = 0; i < labelNameArray.Length; i++)
                {
                    sumTotalLen += Convert.ToUInt32(labelNameArray[i].Length + 1);
                }

                using (BinaryWriter bw = new BinaryWriter(File.Open(Path.ChangeExtension(filename, ".newgmd"), FileMode.Create)))
                {
                    // The header fields are written in the order Extract reads them.
                    bw.Write(0x444D47); //'GMD\0'
                    bw.Write(0x00010201); //unknown

                    bw.Write(h);
                    bw.Write(unk);

                    bw.Write(0);

                    bw.Write(numItems);
                    // This is the total message count read back as textTotal, and it includes
                    // unlabeled indexes.
                    bw.Write(1 + lastIndex);
                    bw.Write(sumTotalLen);
                    bw.Write(textLength);
                    // The name's characters are encoded with the writer's default UTF-8 after this
                    // length word.
                    bw.Write(inamebuf.Length);
                    bw.Write(inamebuf.ToCharArray());
                    bw.Write(Convert.ToByte(0));

                    // Offsets run on from the stored first offset. For example, a start of 100
                    // with names "AB" and "CDE" gives offsets 100 and 103.
                    uint labelOffset = initOffset;
                    
                    for (int i = 0; i < numItems; i++)
                    {
                        bw.Write(realLabels[i]);
                        bw.Write(labelOffset);
                        labelOffset += Convert.ToUInt32(labelNameArray[i].Length + 1);
                    }

                    // Names are written in the same order as the index and offset records, which
                    // is what lets Extract match them up by nonzero offsets.
                    for (int i = 0; i < numItems; i++)
                    {
                        bw.Write(enc.GetBytes(labelNameArray[i]));
                        bw.Write(Convert.ToByte(0));
                    }

                    bw.Write(cipher);
                }

            }

        }

        /// <summary>
        /// Each byte is XORed with the characters at position i mod 32 of both key strings. The
        /// array is changed in place and the same array is returned, and because XOR with the same
        /// keys undoes itself, one call both decodes on extract and encodes on insert.
        /// </summary>
        private static byte[] xor_cipher(byte[] data)
        {
            const string keyfield = "fjfajfahajra;tira9tgujagjjgajgoa";
            const string keystart = "mva;eignhpe/dfkfjgp295jtugkpejfu";

            for (int i = 0; i < data.Length; i++)
            {
                char key = keyfield[i % 32];
                char seed = keystart[i % 32];
                data[i] = Convert.ToByte(data[i] ^ key ^ seed);
            }

            return data;
        }

        /// <summary>
        /// Reads one byte at a time and turns each into a single character, so names are treated as
        /// single-byte text. The method returns an empty string when the stream is already at its
        /// end and stops when it meets the stop byte or reaches the end of the stream.
        /// </summary>
        private static string readUntil(BinaryReader br, byte stop)
        {
            string s = "";

            if (br.BaseStream.Position == br.BaseStream.Length)
            {
                return s;
            }

            byte b = br.ReadByte();

            while (b != stop && br.BaseStream.Position != br.BaseStream.Length)
            {
                s += Convert.ToChar(b);
                b = br.ReadByte();
            }

            return s;
        }
    }
}
