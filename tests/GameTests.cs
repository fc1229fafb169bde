using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

// Each test runs the game stand-in as `dotnet run` does, over a new game folder, and reads what it prints.
public class GameTests
{
    /// <summary>
    /// Each call gets a new, uniquely named folder under the system temp path, so tests never see
    /// each other's files.
    /// </summary>
    private static string NewGame() => Directory.CreateTempSubdirectory("phonk-game-").FullName;

    /// <summary>
    /// CreateDirectory makes every missing level of the path and simply returns the folder if it
    /// already exists.
    /// </summary>
    private static string Music(string game) => Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "PhonkRowingMusic")).FullName;

    /// <summary>
    /// Writes a mono 8 kHz sine at gain 0.8 as 16-bit PCM; Take cuts it to length, so 2 seconds
    /// gives 16000 samples.
    /// </summary>
    private static void Tone(string path, float hertz, double seconds) =>
        WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(8000, 1) { Frequency = hertz, Gain = 0.8 }.Take(TimeSpan.FromSeconds(seconds)));

    // A new game folder whose music is one.wav (60 Hz) and two.wav (90 Hz), each that many seconds long.
    private static string GameWithTwoTracks(double seconds)
    {
        string game = NewGame(), music = Music(game);
        Tone(Path.Combine(music, "one.wav"), 60f, seconds);
        Tone(Path.Combine(music, "two.wav"), 90f, seconds);
        return game;
    }

    // The output split at each screen: [0] is what came before the first one.
    private static string[] Play(string game, params string[] commands)
    {
        // Output is decoded as UTF-8 so the Cyrillic log lines and the banner's emoji compare
        // correctly.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameStandIn.dll"));
        start.ArgumentList.Add(game);
        using Process process = Process.Start(start);
        // Closing input after the last newline lets the process see end of input. Reading to the
        // end before WaitForExit keeps a full output pipe from blocking the child.
        process.StandardInput.Write(string.Join("\n", commands) + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Split drops the marker: "A== screen B== screen C" gives ["A", " B", " C"], so screens[n]
        // holds the text from the nth screen command up to the next one.
        return output.Split("== screen");
    }

    /// <summary>
    /// The invariant culture makes "1.05" parse the same on any machine locale. If the pattern
    /// doesn't match, the group is empty and Parse throws, which fails the test.
    /// </summary>
    private static float Number(string screen, string pattern) =>
        float.Parse(Regex.Match(screen, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void PluginLoadsAndRegistersItsRpcs()
    {
        string game = NewGame();
        // This test doesn't care which screen a line falls on, so it joins the pieces back
        // together.
        string output = string.Concat(Play(game, "wait 2", "screen"));

        // The test never made this folder, so its existence shows the game created it.
        Assert.True(Directory.Exists(Path.Combine(game, "BepInEx", "plugins", "PhonkRowingMusic")));
        Assert.Contains("Мод Phonk Rowing загружен", output);
        Assert.Contains("нет .ogg, .mp3 или .wav файлов", output);
        foreach (string rpc in new[] { "PlayTrack", "PauseTrack", "StopTrack" })
            Assert.Contains("[rpc] registered PhonkRowing_" + rpc, output);
    }

    [Fact]
    public void MusicFolderKeepsTheTracksInOrderAndSkipsTheRest()
    {
        string game = NewGame(), music = Music(game);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "a.ogg"), Path.Combine(music, "a.ogg"));
        // The upper-case extension checks that track files are matched without regard to case.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "b.mp3"), Path.Combine(music, "b.MP3"));
        Tone(Path.Combine(music, "c.wav"), 440f, 2);
        File.WriteAllText(Path.Combine(music, "notes.txt"), "notes");
        File.WriteAllText(Path.Combine(music, "broken.ogg"), "not audio");

        // Three tracks load and the text file and the unreadable .ogg are skipped. Tracks follow
        // name order, and the third ">>" wraps back to a.ogg.
        string[] screens = Play(game, "stand", "inventory", "wait 1", "screen", "click >>", "screen", "click >>", "screen", "click >>", "screen");

        Assert.Contains("Загружено треков: 3", screens[0]);
        Assert.Contains("music: a.ogg (1.0 s)", screens[1]);
        Assert.Contains("music: b.MP3 (1.1 s)", screens[2]);
        Assert.Contains("music: c.wav (2.0 s)", screens[3]);
        Assert.Contains("music: a.ogg", screens[4]);
    }

    [Fact]
    public void PanelControlsStepWrapAndHide()
    {
        string game = GameWithTwoTracks(10);

        // "<<" from the first track wraps to the last one. Opening the chest or the menu hides the
        // panel, so the final click finds no button, and its message lands in screens[7].
        string[] screens = Play(game, "stand", "inventory", "wait 1", "screen", "click >", "screen", "click >>", "screen",
            "click >>", "screen", "click <<", "screen", "chest", "wait 0.2", "screen", "inventory", "menu", "wait 0.2", "screen",
            "resume", "close", "wait 0.2", "click >>");

        Assert.Contains("panel: shown at (0, -20), \"Play: one\", [<<] [>] [>>] [Reload] [Folder]", screens[1]);
        Assert.Contains("music: one.wav (10.0 s) at 0.0 s, playing", screens[2]);
        Assert.Contains("[||]", screens[2]);
        Assert.Contains("\"Play: two\"", screens[3]);
        Assert.Contains("music: one.wav (10.0 s) at 0.0 s, playing", screens[4]);
        Assert.Contains("music: two.wav (10.0 s) at 0.0 s, playing", screens[5]);
        Assert.Contains("panel: hidden", screens[6]);
        Assert.Contains("panel: hidden", screens[7]);
        Assert.Contains("no button \">>\" on screen", screens[7]);
    }

    [Fact]
    public void PlaybackMovesOnPausesAshoreAndKeepsTheTrackBackAboard()
    {
        string game = GameWithTwoTracks(10);

        // The 10 s track ends and two.wav starts, so it is at 0.5 s after 10.5 s. Once ashore it
        // still plays 1.5 s later (0.5 + 1.5 = 2.0) but has stopped by 3 s. Standing aboard again
        // resumes two.wav.
        string[] screens = Play(game, "stand", "inventory", "wait 1", "click >", "close", "wait 10.5", "screen",
            "move 30 0", "wait 1.5", "screen", "wait 1.5", "screen", "stand", "wait 1", "screen");

        Assert.Contains("music: two.wav (10.0 s) at 0.5 s, playing", screens[1]);
        Assert.Contains("music: two.wav (10.0 s) at 2.0 s, playing", screens[2]);
        Assert.Contains("not playing", screens[3]);
        Assert.Contains("music: two.wav", screens[4]);
        Assert.Contains(", playing", screens[4]);
    }

    [Fact]
    public void VolumeIsKeptInTheConfigWithinItsRange()
    {
        string game = NewGame();
        Tone(Path.Combine(Music(game), "one.wav"), 60f, 1);
        string config = Path.Combine(game, "BepInEx", "config", "com.yourname.phonkrowing.cfg");

        // The volume only reaches the config file after "quit", and a second run reads 0.3 back
        // into both the state and the slider.
        Play(game, "stand", "inventory", "wait 1", "volume 0.3", "quit");
        Assert.Contains("Music Volume = 0.3", File.ReadAllText(config));
        string[] screens = Play(game, "stand", "inventory", "wait 1", "screen");
        Assert.Contains("volume 0.30", screens[1]);
        Assert.Contains("volume slider 0.30", screens[1]);

        // An out-of-range value of 4 written by hand is clamped, so it shows as 1.00.
        File.WriteAllText(config, "[Audio]\nMusic Volume = 4\n");
        Assert.Contains("volume 1.00", Play(game, "wait 0.1", "screen")[1]);
    }

    [Fact]
    public void PresenceBySphereAfterAMoveAndAfterLeavingTheHelm()
    {
        // After leaving the helm, the panel still shows 0.9 s later and is hidden 1 s after that,
        // so the change lags behind the move.
        string[] screens = Play(NewGame(), "inventory", "move 1 1", "wait 1", "screen", "move 10 0", "wait 1", "screen",
            "helm", "wait 1", "move 6 0", "wait 0.9", "screen", "wait 1", "screen",
            "stand", "wait 1", "move 6 0", "wait 0.9", "screen", "sit", "wait 1", "screen");

        Assert.Contains("panel: shown", screens[1]);
        Assert.Contains("panel: hidden", screens[2]);
        Assert.Contains("panel: shown", screens[3]);
        Assert.Contains("panel: hidden", screens[4]);
        Assert.Contains("panel: hidden", screens[5]);
        Assert.Contains("panel: shown", screens[6]);
    }

    [Fact]
    public void CrewRpcsAreFollowedAboardAndJoinedLater()
    {
        string game = GameWithTwoTracks(30);

        // A play RPC that arrives while the player is not aboard is not followed at once. On
        // boarding, playback joins the track at its advanced position: 5 + 4 + 1 gives about 10 s.
        string[] screens = Play(game, "peer play two 40", "stand", "wait 1", "screen",
            "move 30 0", "wait 1", "peer play two 5", "wait 4", "stand", "wait 1", "screen",
            "peer play one 3", "wait 0.5", "screen", "peer pause", "screen", "peer stop", "screen",
            "world", "wait 1.5", "peer play two 3", "wait 0.5", "screen");

        Assert.Contains("music: one.wav (30.0 s) at 0.0 s, not playing", screens[1]);
        Assert.Contains("music: two.wav", screens[2]);
        // A range from 9 to 11 absorbs timing jitter around the expected 10 s.
        Assert.InRange(Number(screens[2], @"at ([\d.]+) s, playing"), 9f, 11f);
        Assert.Contains("music: one.wav (30.0 s) at 3.5 s, playing", screens[3]);
        Assert.Contains("music: one.wav (30.0 s) at 3.5 s, not playing", screens[4]);
        Assert.Contains("music: one.wav (30.0 s) at 0.0 s, not playing", screens[5]);
        // After "world", a new play RPC still starts two.wav, and it is at 3 + 0.5 = 3.5 s.
        Assert.Contains("music: two.wav (30.0 s) at 3.5 s, playing", screens[6]);
    }

    [Fact]
    public void BannerPulsesWithTheBassAndHidesWithTheInventory()
    {
        string game = NewGame(), music = Music(game);
        Tone(Path.Combine(music, "bass.wav"), 60f, 10);
        Tone(Path.Combine(music, "treble.wav"), 3000f, 10);

        // The 60 Hz track makes the banner pulse (scale above 1.02, outline above 0.5), while the
        // 3 kHz track leaves the scale at exactly 1.000 and the outline at 0.40.
        string[] screens = Play(game, "stand", "inventory", "wait 1", "click >", "close", "wait 1", "screen",
            "inventory", "wait 0.1", "screen", "click >>", "close", "wait 1", "screen");

        Assert.Contains("banner: shown \"🎵 PLAY: bass\"", screens[1]);
        Assert.True(Number(screens[1], @"scale ([\d.]+)") > 1.02f);
        Assert.True(Number(screens[1], @"outline \(([\d.]+)") > 0.5f);
        Assert.Contains("banner: hidden", screens[2]);
        Assert.Contains("banner: shown \"🎵 PLAY: treble\", scale 1.000, outline (0.40", screens[3]);
    }
}
