/*
 * Test doubles for hardware. ScriptedSource is an in-memory serial source whose incoming text is a
 * buffer filled by Feed, or by a reply function on each write. FakeScx11 extends it by
 * interpreting each written console line like a motion controller, keeping variables and stored
 * programs and feeding back prompts. FakeMotorState, FakePowerHandler and TestController stand in
 * for motor state, power events and a gamepad, and Wait polls a condition until a timeout. Replies
 * are fed synchronously inside WriteData, so a read right after a write already sees the answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Services.GameController;

namespace Galroza.Tests.Hardware
{
    /// <summary>A byte-level source: what the device sends is fed in by the test or by a reply function.</summary>
    internal class ScriptedSource : IDataReadWriteSource
    {
        /// <summary>
        /// Text the device has sent that hasn't been read yet. It is accessed under a lock because
        /// Feed, HasData and ReadChunk can be called from different threads.
        /// </summary>
        private readonly StringBuilder _pending = new StringBuilder();
        /// <summary>
        /// When null, writes are recorded but produce no answer.
        /// </summary>
        private readonly Func<string, string> _reply;

        public ScriptedSource(Func<string, string> reply = null)
        {
            _reply = reply;
        }

        /// <summary>
        /// The raw text of every WriteData call, in order.
        /// </summary>
        public List<string> Written { get; } = new List<string>();

        public void Feed(string data)
        {
            lock (_pending)
            {
                _pending.Append(data);
            }
        }

        public DeviceType DeviceType => DeviceType.WiredUsb;
        public string SourceDescription => "Scripted source";
        public string SourceIdentifier => "Serial:COM7:WiredUsb";
        public string LastError => null;
        /// <summary>
        /// Starts true, so the source is usable without Open. Close and Dispose both set it false,
        /// and Open sets it back.
        /// </summary>
        public bool IsReady { get; private set; } = true;

        public bool HasData
        {
            get
            {
                lock (_pending)
                {
                    return _pending.Length > 0;
                }
            }
        }

        public (bool, Exception) Open()
        {
            IsReady = true;
            return (true, null);
        }

        public void Close() => IsReady = false;

        public void Dispose() => IsReady = false;

        public string ReadChunk()
        {
            lock (_pending)
            {
                // Returns all pending text at once and empties the buffer, so a chunk can hold
                // several replies or part of one. When nothing is pending it returns an empty
                // string.
                var chunk = _pending.ToString();
                _pending.Clear();
                return chunk;
            }
        }

        public virtual void WriteData(string data)
        {
            Written.Add(data);
            // The reply function receives the written text as is, and a null answer feeds nothing.
            var reply = _reply?.Invoke(data);
            if (reply != null)
            {
                Feed(reply);
            }
        }
    }

    /// <summary>An SCX11 motion controller as seen over its serial console.</summary>
    internal class FakeScx11 : ScriptedSource
    {
        /// <summary>
        /// Name of the program open in the editor; null outside the editor.
        /// </summary>
        private string _editing;
        /// <summary>
        /// True while program lines are being added after the i command.
        /// </summary>
        private bool _inserting;
        /// <summary>
        /// True after q, until the next line answers the save prompt.
        /// </summary>
        private bool _awaitingSave;

        public FakeScx11() : base(null)
        {
        }

        /// <summary>
        /// Keys are case-insensitive, and Handle upper-cases names before use. Names missing here
        /// read back as "0".
        /// </summary>
        public Dictionary<string, string> Vars { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["VERBOSE"] = "0", ["SIGRUN"] = "0", ["UU"] = "inch", ["VR"] = "0.063", ["VS"] = "0", ["TA"] = "0.1",
            ["TD"] = "0.1", ["M"] = "1", ["B"] = "0", ["IN8"] = "1", ["ALM"] = "00", ["PC"] = "0", ["R"] = "0",
            ["V"] = "0", ["S"] = "0", ["D"] = "0", ["POS[99]"] = "0", ["INPSTOP"] = "0(0)"
        };

        public Dictionary<string, List<string>> Programs { get; } = new Dictionary<string, List<string>>();
        public List<string> Commands { get; } = new List<string>();
        /// <summary>
        /// When false, a move reports BEGIN MOVE but never END MOVE, and PC stays where it was.
        /// </summary>
        public bool CompleteMoves { get; set; } = true;
        public bool HomeFindingFails { get; set; }
        /// <summary>
        /// Output from a program run, put in front of the next reply and then cleared.
        /// </summary>
        public string PendingOutput { get; set; } = string.Empty;

        public override void WriteData(string data)
        {
            Written.Add(data);
            // Only newline-terminated pieces are handled. A trailing fragment without "\n" is
            // dropped, not kept for the next write: "PC\r\nVR" handles PC only. TrimEnd lets both
            // "\n" and "\r\n" endings work.
            var lines = data.Split('\n');
            for (var i = 0; i < lines.Length - 1; i++)
            {
                Feed(Handle(lines[i].TrimEnd('\r')));
            }
        }

        private bool Verbose => Vars["VERBOSE"] == "1";

        private string Handle(string line)
        {
            if (_inserting)
            {
                // An empty line ends insert mode. Every other line is stored trimmed, and the
                // prompt shows the next line number right-aligned in 5 characters; after two lines
                // it is "    3) ".
                if (line.Length == 0)
                {
                    _inserting = false;
                    return ">>Command: ";
                }

                Programs[_editing].Add(line.Trim());
                return $"{Programs[_editing].Count + 1,5}) ";
            }

            if (_editing != null)
            {
                // Any answer closes the editor, and only "y" prints the saving message. The added
                // or cleared lines stay either way, because Programs was changed as they were
                // typed.
                if (_awaitingSave)
                {
                    _awaitingSave = false;
                    _editing = null;
                    return line == "y" ? "\r\nSaving....OK\r\n>" : "\r\n>";
                }

                // Editor commands are judged by their first word: i starts inserting, d clears
                // every line, q asks about saving, and anything else only prompts again.
                switch (line.Split(' ')[0])
                {
                    case "i":
                        _inserting = true;
                        return $"{Programs[_editing].Count + 1,5}) ";
                    case "d":
                        Programs[_editing].Clear();
                        return ">>Command: ";
                    case "q":
                        _awaitingSave = true;
                        return "Save Changes? [y/n]";
                    default:
                        return ">>Command: ";
                }
            }

            // Only lines given outside the editor are recorded here.
            Commands.Add(line);
            if (line.StartsWith("edit "))
            {
                _editing = line.Substring(5);
                // Editing an unknown program creates it empty, and the prompt reports its current
                // line count.
                if (!Programs.ContainsKey(_editing)) Programs[_editing] = new List<string>();
                return $"Lines:    : {Programs[_editing].Count}\r\n>>Command: ";
            }

            if (line.StartsWith("list "))
            {
                var name = line.Substring(5);
                // Lists the lines numbered from 1 in a 5-wide field. An unknown program gives only
                // the bare prompt.
                return Programs.TryGetValue(name, out var program)
                    ? string.Concat(program.Select((l, n) => $"{n + 1,5} {l}\r\n")) + ">"
                    : "\r\n>";
            }

            // These commands change nothing and answer with the bare prompt.
            if (line.Length == 0 || line == "echo 0" || line == "ABORT" || line == "reset" || line == "Y") return "\r\n>";
            if (line == "run osloop")
            {
                Vars["SIGRUN"] = "1";
                return "\r\n>";
            }

            if (line == "ALMCLR")
            {
                Vars["ALM"] = "00";
                return "\r\n>";
            }

            if (line == "saveprm") return "Enter Y to proceed, other key to cancel.";

            // Matches a name with an optional [index], then "=", then a value; for example
            // "POS[3]=12.5" sets POS[3]. The name is upper-cased before it is stored.
            var assignment = Regex.Match(line, @"^(\w+(\[\d+\])?)\s*=\s*(.+)$");
            // The space form applies to the lower-case names vr, vs, ta and td only; for example
            // "vr 1.5" sets VR.
            var spaced = Regex.Match(line, @"^(vr|vs|ta|td) (.+)$");
            string variableName;
            if (assignment.Success)
            {
                variableName = assignment.Groups[1].Value.ToUpperInvariant();
                Vars[variableName] = assignment.Groups[3].Value.Trim();
                // Assigning N runs that sequence number, parsed with the invariant culture. The
                // run's output is queued in PendingOutput before the reply below is built.
                if (variableName == "N") RunProgram(int.Parse(Vars["N"], CultureInfo.InvariantCulture));
            }
            else if (spaced.Success)
            {
                variableName = spaced.Groups[1].Value.ToUpperInvariant();
                Vars[variableName] = spaced.Groups[2].Value.Trim();
            }
            else
            {
                // Any other line is a query of that name, upper-cased.
                variableName = line.ToUpperInvariant();
            }

            var output = PendingOutput;
            PendingOutput = string.Empty;
            // Queued run output comes first, then the variable's current value. For "N=2" that
            // means the move markers, followed by the reply for N.
            return output + Reply(variableName);
        }

        private string Reply(string name)
        {
            var value = Vars.TryGetValue(name, out var v) ? v : "0";
            // ALM and INPSTOP always answer with the bare value, and so does every name while
            // VERBOSE isn't "1". In verbose mode VR answers "VR=0.063 inch/sec" with the default
            // unit.
            if (name == "ALM" || name == "INPSTOP" || !Verbose) return value + "\r\n>";
            if (name == "VR" || name == "VS") return $"{name}={value} {Vars["UU"]}/sec\r\n>";
            if (name == "PC") return $"PC={value} {Vars["UU"]}\r\n>";
            return $"{name}={value}\r\n>";
        }

        private void RunProgram(int sequence)
        {
            // Sequence 1 is home finding: M becomes 1 on success or 0 when HomeFindingFails is
            // set, and the matching markers are queued.
            if (sequence == 1)
            {
                Vars["M"] = HomeFindingFails ? "0" : "1";
                PendingOutput += HomeFindingFails
                    ? "{{BEGIN HOME FINDING}}\r\n{{ERROR HOME FINDING}}\r\n"
                    : "{{BEGIN HOME FINDING}}\r\n{{END HOME FINDING}}\r\n";
            }

            if (sequence == 2)
            {
                PendingOutput += "{{BEGIN MOVE}}\r\n";
                if (CompleteMoves)
                {
                    // POS[3] isn't among the starting variables, so it has to be assigned before
                    // sequence 2 runs, or this lookup throws KeyNotFoundException.
                    Vars["PC"] = Vars["POS[3]"];
                    PendingOutput += "{{END MOVE}}\r\n";
                }
            }

            if (sequence == 3)
            {
                // Sequence 3 sets PC to POS[8] without queuing any output, and POS[8] must
                // likewise have been assigned first.
                Vars["PC"] = Vars["POS[8]"];
            }
        }
    }

    internal class FakeMotorState : IMotorControllerState
    {
        public FakeMotorState(IMotorController device)
        {
            Device = device;
        }

        /// <summary>
        /// The empty accessors drop every subscriber, so PropertyChanged is never raised.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
        public bool IsReady => true;
        public IMotorController Device { get; }
        /// <summary>
        /// CanMove, the alarm and the e-stop status are read live from the device, while the
        /// remaining properties are fixed.
        /// </summary>
        public bool CanMove => Device.CanMove;
        public bool IsAlarmRaised => Device.AlarmStatus;
        public EstopStatus EstopStatus => Device.EstopStatus;
        public decimal RetractedPosition => 0;
        public bool IsRs232 => false;
    }

    internal class FakePowerHandler : IPowerManagementHandler
    {
        public void ListenForPowerChanges()
        {
        }

        /// <summary>
        /// Both events have empty accessors and are never raised, and ListenForPowerChanges does
        /// nothing.
        /// </summary>
        public event EventHandler GoingToSleep { add { } remove { } }
        public event EventHandler RecentlyWoke { add { } remove { } }
    }

    /// <summary>A controller whose buttons the test presses, as the keyboard or a gamepad would.</summary>
    internal class TestController : ControllerWrapperBase
    {
        /// <summary>
        /// Counts calls to CheckState.
        /// </summary>
        public int Checks { get; private set; }

        /// <summary>
        /// Goes through the base class's UpdateButtonSet, so subscriptions receive the press just
        /// as they would from real input.
        /// </summary>
        public void Set(ButtonType button, bool pressed) => UpdateButtonSet(button, pressed);

        public void Plug(bool pluggedIn) => IsPluggedIn = pluggedIn;

        public void NeedRestart() => NeedsComputerRestart = true;

        public override Task CheckState()
        {
            Checks++;
            return Task.CompletedTask;
        }
    }

    internal static class Wait
    {
        public static bool Until(Func<bool> condition, int timeoutMs = 10000)
        {
            // Checks the condition first, so a condition that is already true returns at once.
            // Otherwise it polls every 20 ms and returns false once the wall-clock deadline has
            // passed.
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > deadline) return false;
                Thread.Sleep(20);
            }

            return true;
        }
    }
}
