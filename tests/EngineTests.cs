// The engine's jobs and rules: the preset samples, the piano's pedal and all-off, and the chords.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ArkPiano;
using Xunit;

public class EngineTests
{
    [Fact]
    public void SamplesWriteOneSoundingMonoWavPerPreset()
    {
        // Each run gets a fresh temporary folder, so files from an earlier run can't satisfy the
        // checks.
        string dir = Dist.Temp();
        Samples.Main(new[] { dir });
        foreach (string name in Piano.Names)
        {
            byte[] wav = File.ReadAllBytes(Path.Combine(dir, name + " - C4 MIDI60.wav"));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            // The RIFF size field must equal the file length minus the 8 bytes of the "RIFF" tag
            // and the size field itself; 22 holds the channel count (mono) and 34 the bits per
            // sample.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            // The data chunk is expected at byte 104 rather than right after fmt, so its samples
            // start at 112, past its tag and size.
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 104, 4));
            int peak = 0;
            for (int i = 112; i < wav.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wav, i)));
            // Every preset's peak must fall in this narrow band, which rules out both a silent
            // file and one that clips at 32767.
            Assert.InRange(peak, 24000, 24575);
        }
        // With no folder argument, Samples.Main throws instead of writing anywhere.
        Assert.Throws<ArgumentException>(() => Samples.Main(new string[0]));
    }

    /// <summary>
    /// Returns the largest absolute left sample over the given frames; the right channel is
    /// produced but not checked.
    /// </summary>
    private static float Run(Piano piano, int frames)
    {
        float peak = 0, l = 0, r = 0;
        for (int i = 0; i < frames; i++) { piano.Sample(out l, out r); peak = Math.Max(peak, Math.Abs(l)); }
        return peak;
    }

    [Fact]
    public void PedalHoldsAReleasedNoteAndController123SilencesAll()
    {
        Piano piano = new Piano();
        // Controller 64 (the MIDI sustain pedal) goes down before the note, so the note-off that
        // follows must not end the sound.
        piano.Event(0xB0, 64, 127);
        piano.Event(0x90, 60, 100);
        Run(piano, 4410);
        piano.Event(0x80, 60, 0);
        Assert.True(Run(piano, 44100) > 0.01f);
        piano.Event(0xB0, 64, 0);
        Run(piano, 44100);
        // After the pedal lifts and a second passes, the very next sample must be exactly zero,
        // not merely quiet.
        Assert.Equal(0f, Run(piano, 1));
        piano.Event(0x90, 60, 100);
        piano.Event(0x90, 64, 100);
        Run(piano, 441);
        // Controller 123 (MIDI All Notes Off) must silence both held notes at once, with no
        // release tail.
        piano.Event(0xB0, 123, 0);
        Assert.Equal(0f, Run(piano, 1));
    }

    private static string Notes(List<ChordMaker.Note> notes)
    {
        return string.Join(" ", notes.Select(n => n.Pitch + "@" + n.Time + "+" + n.Length + "v" + n.Velocity));
    }

    [Fact]
    public void ComposeBuildsBlockChordsArpeggiosAndBoth()
    {
        // "Am" gives 57 60 64 and "Bb" gives 58 62 65, each 960 ticks (2 × 480) long at velocity
        // 86, one after the other.
        Assert.Equal("57@0+960v86 60@0+960v86 64@0+960v86 58@960+960v86 62@960+960v86 65@960+960v86", Notes(ChordMaker.Compose("Am Bb", 2, 0)));
        // The arpeggio steps every 240 ticks with 216-tick notes, alternating velocity 94 and 76,
        // and returns to the middle note (68 71 75 71); the flat sign and a lowercase root are
        // accepted.
        Assert.Equal("68@0+216v94 71@240+216v76 75@480+216v94 71@720+216v76", Notes(ChordMaker.Compose("a♭m", 2, 1)));
        // In mode 2 the block chord sits an octave below the arpeggio, and only two arpeggio steps
        // fit in the 480-tick chord.
        Assert.Equal("55@0+480v68 59@0+480v68 62@0+480v68 65@0+480v68 67@0+216v94 71@240+216v76", Notes(ChordMaker.Compose("G7", 1, 2)));
        Assert.Contains("H", Assert.Throws<ArgumentException>(() => ChordMaker.Compose("Am H", 4, 0)).Message);
        // Uppercase "M" is rejected, as is input with no chords at all.
        Assert.Throws<ArgumentException>(() => ChordMaker.Compose("AM", 4, 0));
        Assert.Throws<ArgumentException>(() => ChordMaker.Compose(" ", 4, 0));
    }

    [Fact]
    public void MidiAndTransferWriteTheComposedNotes()
    {
        List<ChordMaker.Note> notes = ChordMaker.Compose("C C", 1, 0);
        // Format 0, one track, 480 ticks; at tick 480 each note-off comes before the same pitch's new note-on.
        string expected = "4D546864 00000006 0000 0001 01E0 4D54726B 00000036"
            + " 00903056 00903456 00903756 83608030 00 00803400 00803700 00903056 00903456 00903756"
            + " 83608030 00 00803400 00803700 00FF2F00";
        // The delta of 480 ticks is written as the variable-length bytes 83 60 (3 × 128 + 96), and
        // each note-off has velocity 0.
        Assert.Equal(expected.Replace(" ", ""), BitConverter.ToString(ChordMaker.Midi(notes)).Replace("-", ""));
        // Transfer writes a header line, then one "pitch,time,length,velocity" line per note, in
        // Compose's order.
        Assert.Equal("ARK-PIANO-480-V1\n48,0,480,86\n52,0,480,86\n55,0,480,86\n48,480,480,86\n52,480,480,86\n55,480,480,86\n", ChordMaker.Transfer(notes));
    }
}
