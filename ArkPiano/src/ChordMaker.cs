/*
 * Turns a typed chord progression into a list of timed notes and then writes it either as a
 * single-track MIDI file or as a text note list in a per-user application-data folder. Compose
 * parses and validates the text and builds the notes, and both Midi and Transfer serialize the
 * notes it returns. Show builds a modal dialog whose two buttons each call Compose with the
 * current input and then save the result. Any exception from parsing or writing is shown in the
 * dialog's status label instead of being thrown further.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ArkPiano
{
    internal static class ChordMaker
    {
        /// <summary>
        /// One note event. Time and Length are in ticks at 480 per beat, and Pitch is a MIDI note
        /// number.
        /// </summary>
        internal sealed class Note
        {
            internal int Pitch;
            internal int Time;
            internal int Length;
            internal int Velocity;
            internal Note(int p, int t, int l, int v)
            {
                Pitch = p; Time = t; Length = l; Velocity = v;
            }
        }

        private static readonly string[] examples = new string[] {
            "Am F C G", "Cm Ab Eb Bb", "Dm7 G7 Cmaj7 Am7", "Bm G D A"
        };
        /// <summary>
        /// The root letter may be either case, but the quality suffix must match exactly, so "Am"
        /// is accepted and "AM" is rejected.
        /// </summary>
        private static readonly Regex token = new Regex("^([A-Ga-g])([#b]?)(maj7|m7|7|m|sus2|sus4|dim|aug)?$", RegexOptions.CultureInvariant);

        internal static List<Note> Compose(string text, int beats, int style)
        {
            // The 160-character limit matches the text box's MaxLength, and style 0, 1 or 2 is the
            // index of the style combo box.
            if (beats < 1 || beats > 8 || style < 0 || style > 2 || text == null || text.Length > 160)
                throw new ArgumentException("Confira a duração e a sequência.");
            // Unicode sharp and flat signs become '#' and 'b' so the regex accepts them, and
            // commas, bars and whitespace all separate chords.
            string[] items = text.Replace('♯', '#').Replace('♭', 'b').Split(new[] { ' ', '\t', '\r', '\n', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 1 || items.Length > 16)
                throw new ArgumentException("Digite de 1 a 16 acordes, por exemplo: Am F C G.");
            List<Note> notes = new List<Note>();
            int at = 0;
            foreach (string item in items)
            {
                Match m = token.Match(item);
                if (!m.Success) throw new ArgumentException("Acorde não reconhecido: " + item);
                char root = char.ToUpperInvariant(m.Groups[1].Value[0]);
                // Pitch class by letter, indexed from 'A': for example B gives 11 and C gives 0.
                int pc = new int[] { 9, 11, 0, 2, 4, 5, 7 }[root - 'A'];
                // Adding 12 before the modulo keeps flats non-negative: "Cb" gives (0 - 1 + 12) %
                // 12 = 11, and "Bb" gives 10.
                pc = (pc + (m.Groups[2].Value == "#" ? 1 : m.Groups[2].Value == "b" ? -1 : 0) + 12) % 12;
                string quality = m.Groups[3].Value;
                // An empty or unmatched suffix falls through to a major triad.
                int[] intervals = quality == "m" ? new[] { 0, 3, 7 } : quality == "m7" ? new[] { 0, 3, 7, 10 } : quality == "7" ? new[] { 0, 4, 7, 10 } : quality == "maj7" ? new[] { 0, 4, 7, 11 } : quality == "sus2" ? new[] { 0, 2, 7 } : quality == "sus4" ? new[] { 0, 5, 7 } : quality == "dim" ? new[] { 0, 3, 6 } : quality == "aug" ? new[] { 0, 4, 8 } : new[] { 0, 4, 7 };
                // Block chords sit one octave below middle C (60), so "Am" has its root at 57.
                // Each chord lasts beats × 480 ticks.
                int bass = 48 + pc, duration = beats * 480;
                if (style != 1)
                    foreach (int iv in intervals) notes.Add(new Note(bass + iv, at, duration, style == 0 ? 86 : 68));
                if (style != 0)
                    for (int s = 0; s < beats * 2; s++)
                    {
                        // Ping-pong index over the chord tones, with period 2n−2. A triad goes
                        // 0,1,2,1,0,… and a seventh chord goes 0,1,2,3,2,1,….
                        int k = s % (intervals.Length * 2 - 2); if (k >= intervals.Length) k = intervals.Length * 2 - 2 - k;
                        // Arpeggio eighth notes fall one octave above the block chord, every 240
                        // ticks. Each lasts 216 ticks, leaving a short gap, and even steps are
                        // accented.
                        notes.Add(new Note(bass + 12 + intervals[k], at + s * 240, 216, s % 2 == 0 ? 94 : 76));
                    }
                // The next chord starts right after this one, so the chords never overlap.
                at += duration;
            }
            return notes;
        }

        /// <summary>
        /// Writes the low `bytes` bytes of value in big-endian order.
        /// </summary>
        private static void Big(Stream s, int value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(value >> (8 * i)));
        }
        /// <summary>
        /// Writes a MIDI variable-length quantity, 7 bits per byte, with the high bit set on every
        /// byte except the last. For example, 480 becomes 0x83 0x60 and 0 becomes a single 0x00.
        /// The 4-byte buffer limits values to 28 bits, well above the longest possible progression
        /// (61440 ticks).
        /// </summary>
        private static void Vlq(Stream s, int v)
        {
            byte[] b = new byte[4];
            int i = 3; b[i--] = (byte)(v & 0x7f);
            while ((v >>= 7) > 0) b[i--] = (byte)((v & 0x7f) | 0x80);
            s.Write(b, i + 1, 3 - i);
        }

        internal static byte[] Midi(List<Note> notes)
        {
            List<int[]> events = new List<int[]>();
            foreach (Note n in notes)
            {
                // Note-on and note-off on channel 1. The note-off uses velocity 0.
                events.Add(new[] { n.Time, 0x90, n.Pitch, n.Velocity });
                events.Add(new[] { n.Time + n.Length, 0x80, n.Pitch, 0 });
            }
            // Events are sorted by time, then by status. Because 0x80 sorts before 0x90, a note
            // ending at the same tick a repeated pitch starts is released before it is struck
            // again.
            events.Sort(delegate(int[] a, int[] b) { return a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1] != b[1] ? a[1].CompareTo(b[1]) : a[2].CompareTo(b[2]); });
            using (MemoryStream track = new MemoryStream())
            {
                int at = 0;
                foreach (int[] e in events)
                {
                    // Delta times are measured from the previous event, and each event repeats its
                    // status byte.
                    Vlq(track, e[0] - at); at = e[0];
                    for (int i = 1; i < 4; i++) track.WriteByte((byte)e[i]);
                }
                // End-of-track meta event with zero delta.
                byte[] end = new byte[] { 0, 0xff, 0x2f, 0 }; track.Write(end, 0, 4);
                using (MemoryStream midi = new MemoryStream())
                {
                    byte[] b = Encoding.ASCII.GetBytes("MThd"); midi.Write(b, 0, 4);
                    // Header: 6-byte length, format 0, one track, 480 ticks per quarter note,
                    // which matches the 480-per-beat timing in Compose.
                    Big(midi, 6, 4); Big(midi, 0, 2); Big(midi, 1, 2); Big(midi, 480, 2);
                    b = Encoding.ASCII.GetBytes("MTrk"); midi.Write(b, 0, 4);
                    // The track length must be known before it is written, which is why the track
                    // is built in its own stream first.
                    Big(midi, (int)track.Length, 4); track.WriteTo(midi);
                    return midi.ToArray();
                }
            }
        }

        internal static string Transfer(List<Note> notes)
        {
            // A header line, then one line per note as pitch,time,length,velocity, formatted with
            // the invariant culture so the numbers never use locale separators.
            StringBuilder sb = new StringBuilder("ARK-PIANO-480-V1\n");
            foreach (Note n in notes) sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3}\n", n.Pitch, n.Time, n.Length, n.Velocity);
            return sb.ToString();
        }

        private static void Send(List<Note> notes)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRASATO Softwares", "Ark Piano");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "progressao.tsv");
            // The text is first written to a uniquely named temporary file in the same folder and
            // then moved over the target, so a reader never sees a half-written note list.
            string tmp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(tmp, Transfer(notes), Encoding.ASCII);
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        internal static void Show(IWin32Window owner)
        {
            using (Form f = new Form { Text = "Ark Piano · Acordes", ClientSize = new Size(492, 284), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(27, 20, 36), ForeColor = Color.WhiteSmoke, Font = new Font("Segoe UI", 10f) })
            {
                Label title = new Label { Text = "Monte uma progressão", Bounds = new Rectangle(17, 12, 452, 34), Font = new Font("Segoe UI", 18f, FontStyle.Bold) };
                f.Controls.Add(title);
                ComboBox examplesBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(19, 58, 452, 29) };
                examplesBox.Items.AddRange(examples);
                f.Controls.Add(examplesBox);
                TextBox input = new TextBox { Bounds = new Rectangle(19, 98, 452, 29), MaxLength = 160 };
                f.Controls.Add(input);
                examplesBox.SelectedIndexChanged += delegate { input.Text = (string)examplesBox.SelectedItem; };
                // Set after the handler is attached so the input starts filled with the first
                // example.
                examplesBox.SelectedIndex = 0;
                ComboBox style = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(19, 141, 255, 28) };
                style.Items.AddRange(new[] { "Acordes juntos", "Melodia arpejada", "Acordes + melodia" });
                style.SelectedIndex = 0;
                f.Controls.Add(style);
                f.Controls.Add(new Label { Text = "Tempos por acorde", Bounds = new Rectangle(281, 145, 136, 23) });
                NumericUpDown length = new NumericUpDown { Minimum = 1, Maximum = 8, Value = 4, Bounds = new Rectangle(420, 141, 51, 26), AccessibleName = "Tempos por acorde" };
                f.Controls.Add(length);
                Label status = new Label { Text = "Envie as notas para o script do Piano Roll ou salve em MIDI.", Bounds = new Rectangle(19, 181, 452, 46) };
                f.Controls.Add(status);
                Button save = new Button { Text = "Salvar MIDI", Bounds = new Rectangle(19, 237, 160, 32), ForeColor = Color.Black }, send = new Button { Text = "Preparar para Piano Roll", Bounds = new Rectangle(268, 237, 203, 32), ForeColor = Color.Black };
                save.Click += delegate
                {
                    // Composing before the save dialog opens means invalid input is reported
                    // without asking for a file name.
                    try { List<Note> notes = Compose(input.Text, (int)length.Value, style.SelectedIndex); using (SaveFileDialog sf = new SaveFileDialog { Filter = "Arquivo MIDI (*.mid)|*.mid", FileName = "Ark Piano - Progressao.mid", OverwritePrompt = true }) if (sf.ShowDialog(f) == DialogResult.OK) File.WriteAllBytes(sf.FileName, Midi(notes)); }
                    catch (Exception ex) { status.Text = ex.Message; }
                };
                send.Click += delegate
                {
                    // Errors from parsing or writing the file leave the status showing the message
                    // instead of the confirmation.
                    try { List<Note> notes = Compose(input.Text, (int)length.Value, style.SelectedIndex); Send(notes); status.Text = "Pronto: no pattern vazio, abra Piano Roll → Scripts → Ark Piano - Inserir progressão."; }
                    catch (Exception ex) { status.Text = ex.Message; }
                };
                f.Controls.Add(save); f.Controls.Add(send); f.ShowDialog(owner);
            }
        }
    }
}
