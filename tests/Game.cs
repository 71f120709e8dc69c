/*
 * Starts the game as its entry point does, inside a fresh temporary copy of the shipped .ini files
 * and Data folder, and drives it without a message loop. Key and Mouse feed events straight to the
 * current state's handlers. Frame and RunUntil<T> run whole frames, while Run steps only game
 * processing and, before each step, rewinds the high-resolution timer by dt so each step sees
 * exactly dt seconds elapse. Get and Call reach private members by reflection. Tests run one at a
 * time (the assembly attribute), because the current directory and the game are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheWormings.Tests
{
    /// <summary>
    /// The game as Wormings.Main starts it, in a copy of the shipped settings and data (the working
    /// folder), with its states driven through their handlers.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly Wormings Form;
        public readonly string Folder;

        public Game()
        {
            // A GUID name gives each Game its own folder.
            Folder = Path.Combine(Path.GetTempPath(), "wormings-" + Guid.NewGuid().ToString("N"));
            string shipped = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                // The relative path uses '/' as separator, as the Data/ check below does.
                string relative = file.Substring(shipped.Length).TrimStart('/');
                if (relative.EndsWith(".ini") || relative.StartsWith("Data/"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, relative)));
                    File.Copy(file, Path.Combine(Folder, relative));
                }
            }
            // The game opens its settings and data through relative paths, so the copy becomes the
            // current directory.
            Environment.CurrentDirectory = Folder;

            Form = new Wormings();
            // Initialize is not public, so it is invoked by reflection.
            Call(Form, "Initialize");
        }

        public GameState State
        {
            get { return (GameState)typeof(Wormings).GetProperty("CurrentState", Flags).GetValue(Form, null); }
        }

        /// <summary>A frame of the main loop: processing, then rendering.</summary>
        public void Frame()
        {
            Call(Form, "GameProcessing");
            Call(Form, "RenderFrame");
        }

        public void Key(Keys key)
        {
            // KeyDown can change the top state; KeyUp goes to whichever state is on top
            // afterwards, and is skipped when none is left.
            State.OnKeyDown(new KeyEventArgs(key));
            if (State != null)
                State.OnKeyUp(new KeyEventArgs(key));
        }

        public static MouseEventArgs Mouse(float x, float y, MouseButtons button = MouseButtons.Left, int delta = 0)
        {
            return new MouseEventArgs(button, 1, (int)x, (int)y, delta);
        }

        /// <summary>Runs frames until the top state is a T.</summary>
        public T RunUntil<T>(int frames = 200) where T : GameState
        {
            // Real frames, 10 ms apart, up to 200 of them; the assertion fails when the top state
            // is still not a T.
            for (int i = 0; i < frames && !(State is T); i++)
            {
                Frame();
                System.Threading.Thread.Sleep(10);
            }
            return Assert.IsType<T>(State);
        }

        public OptionsScreen OpenOptions()
        {
            // Down then Return selects the second entry of the main menu.
            Key(Keys.Down);
            Key(Keys.Return);
            return RunUntil<OptionsScreen>();
        }

        public ControlConfigurationScreen OpenControls()
        {
            OpenOptions();
            for (int i = 0; i < 4; i++)
                Key(Keys.Down);
            Key(Keys.Return);
            return RunUntil<ControlConfigurationScreen>();
        }

        /// <summary>Starts the level whose title is given, from the main menu, up to its game screen.</summary>
        public GameScreen Play(string levelTitle)
        {
            Key(Keys.Return);                                   // New game
            LevelSelectionScreen selection = RunUntil<LevelSelectionScreen>();
            LevelListBox list = Get<LevelListBox>(selection, "levelList");
            // A level with this title must be in the list; Down is pressed until it is selected.
            while (list.CurrentLevel.Name != levelTitle)
                Key(Keys.Down);
            Key(Keys.Return);
            return RunUntil<GameScreen>();
        }

        /// <summary>Gives the action (by its key) to the first worm once it walks, by a click on it.</summary>
        public Worm GiveFirstWorm(GameScreen screen, ControlMappingIndex action)
        {
            // Three seconds of game time let the first worm appear, then up to five more for it to
            // start walking.
            Run(3);
            Worm worm = Get<List<Worm>>(screen, "worms")[0];
            RunUntil(() => worm.State == Worm.WormState.Walking, 5);
            Key(Form.GameKeysMap[(int)action]);
            RectangleF box = worm.HighlightBox;
            // Clicks the centre of the worm's highlight box while the action is selected.
            screen.OnMouseDown(Mouse(box.X + box.Width / 2, box.Y + box.Height / 2));
            return worm;
        }

        /// <summary>Game time through the main loop: frames of dt seconds of processing, until the
        /// top state changes or the time runs out.</summary>
        public GameState Run(float seconds, float dt = 0.05f)
        {
            GameState start = State;
            HPTimer timer = Get<HPTimer>(Form, "timer");
            for (float t = 0; t < seconds && State == start; t += dt)
            {
                long now = 0;
                NativeMethods.QueryPerformanceCounter(ref now);
                // Moves the timer's last reading dt seconds back, in ticks; for example,
                // 10,000,000 ticks per second and dt 0.05 give 500,000. The next GameProcessing
                // therefore measures exactly dt, whatever real time has passed.
                typeof(HPTimer).GetField("lastTime", Flags).SetValue(timer, now - (long)(dt * Get<long>(timer, "ticksPerSecond")));
                Call(Form, "GameProcessing");
            }
            // With the default dt, 120 seconds is up to 2,400 steps, and nothing is rendered
            // during them.
            return State;
        }

        /// <summary>Runs game time until the predicate holds.</summary>
        public void RunUntil(System.Func<bool> predicate, float seconds)
        {
            // Each Run(0.05f) is one processing step of 0.05 seconds.
            for (float t = 0; t < seconds && !predicate(); t += 0.05f)
                Run(0.05f);
            Assert.True(predicate(), "not reached in " + seconds + " s of game time");
        }

        public string Ini(string section, string key)
        {
            // Reads Wormings.ini anew from disk in the working folder, so it reflects what the
            // game has written there.
            return new Nini.Config.IniConfigSource(Path.Combine(Folder, "Wormings.ini")).Configs[section].Get(key);
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
                Form.Close();
            // The working folder is left first, so it is no longer the current directory when
            // deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(Folder, true);
        }

        #region Reflection on the game's own members
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object target, string field)
        {
            // Walks up the base types, because GetField does not return private fields declared in
            // a base class.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, Flags);
                if (info != null)
                    return (T)info.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static object Call(object target, string method, params object[] arguments)
        {
            // The method is looked up by name on the runtime type only; an overloaded name throws
            // AmbiguousMatchException.
            return target.GetType().GetMethod(method, Flags).Invoke(target, arguments);
        }
        #endregion
    }
}
