/*
 * Covers the shared helpers: XML serialization of VnaState, and byte-order packing in ByteBuffer
 * and ByteConverter. It also covers hex text, GARRATIAObject property storage and notification,
 * RelayCommand, and a dispatcher-backed BackgroundWorker. The rest are file hashing, random
 * ranges, DIO parsing, and frequency-unit and S-parameter enum helpers. Each test drives one
 * helper directly and checks exact values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DraroVia.Comm.Tcp;
using DraroVia.Device;
using Xunit;

namespace DraroVia.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void XmlRoundTripsStateThroughTextAndFile()
        {
            var state = new VnaState();
            var channel = new VnaChannel { Start = 1e6, Stop = 2e9, Points = 11, SweepType = VnaSweepType.Log };
            var trace = new VnaTrace { Param = SParameterEnum.S12, Format = SParameterFormatEnum.SMIT };
            trace.Markers.Add(new VnaMarker { MarkerID = 1, Freq = 1e9 });
            channel.Traces.Add(trace);
            state.Channels.Add(channel);

            var text = Xml.Helper.XmlSerialize(state, null);
            var back = Xml.Helper.XmlDeserialize<VnaState>(text);
            Assert.Equal(VnaSweepType.Log, back.Channels[0].SweepType);
            Assert.Equal(1e9, back.Channels[0].Traces[0].Markers[0].Freq);

            var path = Workbooks.TempPath("state.xml");
            Xml.Helper.XmlSerializeToFile(state, path);
            back = Xml.Helper.XmlDeserializeFromFile<VnaState>(path);
            Assert.Equal(SParameterFormatEnum.SMIT, back.Channels[0].Traces[0].Format);
            Assert.Null(Xml.Helper.XmlDeserializeFromFile<VnaState>(path + ".missing"));
        }

        [Fact]
        public void BytesKeepEitherOrder()
        {
            var buffer = new ByteBuffer(2);
            // The bool selects byte order. false writes the most significant byte first (01 02),
            // and true writes the least significant first (06 05 04 03). The double follows in 8
            // big-endian bytes, for 14 bytes in all.
            buffer.Append((ushort)0x0102, false);
            buffer.Append(0x03040506, true);
            buffer.Append(-2.5, false);
            Assert.Equal("01 02 06 05 04 03 C0 04 00 00 00 00 00 00", buffer.ToJoinedHexString());
            Assert.Equal(0x0102, ByteConverter.ToUInt16(buffer.Data, 0, false));
            // Read without the flag, the int comes back as it was written with true, so the
            // default order is little-endian.
            Assert.Equal(0x03040506, ByteConverter.ToInt32(buffer.Data, 2));
            Assert.Equal(-2.5, ByteConverter.ToDouble(buffer.Data, 6, false));

            // Set writes in place and drops what would not fit.
            buffer.Set(0, (short)-2, false);
            // Set changes bytes in place without moving Cursor. An 8-byte long at the last index
            // can't fit, so nothing is written and Cursor still counts the appended 2 + 4 + 8.
            buffer.Set(buffer.Data.Length - 1, 1L);
            Assert.Equal(-2, ByteConverter.ToInt16(buffer.Data, 0, false));
            Assert.Equal(14, buffer.Cursor);

            var data = new byte[16];
            data.SetBytes(0, -1.5);
            data.SetBytes(8, 0x8000000000000001UL, false);
            Assert.Equal(new[] { -1.5 }, ByteConverter.ToDoubleArray(data, 0, 1));
            Assert.Equal(0x8000000000000001UL, ByteConverter.ToUInt64(data, 8, false));
            Assert.Equal(unchecked((long)0x8000000000000001UL), ByteConverter.ToInt64(data, 8, false));
            data.SetBytes(0, 1.25f, false);
            Assert.Equal(1.25f, ByteConverter.ToSingle(data, 0, false));
            data.SetBytes(0, 0xFFFFFFFEu, false);
            Assert.Equal(0xFFFFFFFEu, ByteConverter.ToUInt32(data, 0, false));

            // An odd-length string gets a trailing zero nibble, so 'ABC' gives AB C0. In a list
            // each item becomes one byte, and case is ignored.
            Assert.Equal(new byte[] { 0xAB, 0xC0 }, "ABC".ToHexBytes().ToArray());
            Assert.Equal(new byte[] { 0x0A, 0xFF }, new[] { "0A", "ff" }.ToHexBytes().ToArray());
            Assert.Equal("0A FF", new ArraySegment<byte>(new byte[] { 1, 0x0A, 0xFF }, 1, 2).ToHexString());
        }

        class Probe : GARRATIAObject
        {
            public Probe(string locator) : base(locator) { }

            /// <summary>
            /// Only a property marked with IsLogChanged is reported through LogAction when it
            /// changes.
            /// </summary>
            [BralarexProperty(IsLogChanged = true)]
            public int Count { get { return this.GetPropertyValue<int>(); } set { this.SetPropertyValue(value); } }

            [BralarexProperty]
            public TimeSpan Span { get { return this.GetPropertyValue<TimeSpan>(); } set { this.SetPropertyValue(value); } }

            [BralarexProperty]
            public string Text { get { return this.GetPropertyValue<string>(); } set { this.SetPropertyValue(value); } }

            public System.Windows.Input.ICommand Command => this.GetCommand(x => { });
        }

        [Fact]
        public void ObservableObjectsNotifyLogAndRunCommands()
        {
            var probe = new Probe(".rack.vna. ") { Self = "probe" };
            // Name and ParentLocator are the last two non-blank segments of the dot-separated
            // locator; the trailing '. ' adds nothing.
            Assert.Equal("vna", probe.Name);
            Assert.Equal("rack", probe.ParentLocator);
            // Properties that were never set read as default(T): 0, TimeSpan.Zero and null.
            Assert.Equal(0, probe.Count);
            Assert.Equal(TimeSpan.Zero, probe.Span);
            Assert.Null(probe.Text);

            var changed = new List<string>();
            var logged = new List<string>();
            probe.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // LogAction is static and shared by every object, so it is cleared again before the
            // asserts run.
            NotifyPropertyChangedObject.LogAction = logged.Add;
            probe.Count = 5;
            probe.Count = 5;
            probe.Text = "a";
            probe.Text = null;
            NotifyPropertyChangedObject.LogAction = null;
            // Setting Count to 5 a second time raises no event, while a change to null still
            // counts as a change. The log line takes the form Self.Property=[value].
            Assert.Equal(new[] { "Count", "Text", "Text" }, changed);
            Assert.Equal(new[] { "probe.Count=[5]" }, logged);
            Assert.Same(probe.Command, probe.Command);
            // Parent '' and name 'b' join with a dot to give '.b', while the one-argument
            // constructor rejects an empty locator.
            Assert.Equal(".b", new GARRATIAObject("", "b").Locator);
            Assert.Throws<Exception>(() => new GARRATIAObject(""));

            object ran = null;
            var command = new RelayCommand(x => ran = x, x => x != null);
            // CanExecute defers to the predicate; with no predicate it is true, and the
            // parameterless constructor gives a command that can't execute.
            Assert.False(command.CanExecute(null));
            Assert.True(command.CanExecute(1));
            command.Execute(7);
            Assert.Equal(7, ran);
            Assert.True(new RelayCommand(x => { }).CanExecute(null));
            Assert.False(new RelayCommand().CanExecute(1));
        }

        [Fact]
        public void BackgroundWorkerRunsOnItsOwnThread()
        {
            // Started once: under Mono a dispatcher shut down ends every later Dispatcher.Run.
            var worker = new BackgroundWorker { ThreadName = "worker" };
            worker.StartBackgroundTask();
            var done = new TaskCompletionSource<string>();
            // The action records the name of the thread it runs on, which must be the worker's own
            // thread rather than the test thread.
            worker.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => done.SetResult(Thread.CurrentThread.Name)));
            Assert.True(done.Task.Wait(5000));
            Assert.Equal("worker", done.Task.Result);
            worker.TermBackgroundTask();
            Assert.Null(worker.Dispatcher);
            Assert.Null(worker.Task);
        }

        [Fact]
        public void FilesRandomNumbersAndUnitConversions()
        {
            var path = Workbooks.TempPath("abc.txt");
            File.WriteAllText(path, "abc");
            Assert.Equal("90-01-50-98-3c-d2-4f-b0-d6-96-3f-7d-28-e1-7f-72", path.GetFileMD5());
            Assert.Equal(File.GetLastWriteTime(path), FileExtensions.GetFileLastWriteTime(path));
            // A missing file gives DateTime.MinValue and an empty hash instead of an exception.
            Assert.Equal(DateTime.MinValue, FileExtensions.GetFileLastWriteTime(path + ".missing"));
            Assert.Equal("", (path + ".missing").GetFileMD5());

            for (int i = 0; i < 100; i++)
            {
                var d = RandomExtensions.Random(-1.0, 1.0);
                // The range is expected to be half-open: d stays below 1, and Random(3, 5) gives
                // only 3 or 4.
                Assert.True(d >= -1 && d < 1);
                Assert.InRange(RandomExtensions.Random(3, 5), 3, 4);
            }

            Assert.Equal(DIO.ON, "on".ToDIO());
            // Only 'on' and true map to ON here; the string '2' and the number 2 both give OFF.
            Assert.Equal(DIO.OFF, "2".ToDIO());
            Assert.Equal(DIO.OFF, 2.ToDIO());
            Assert.Equal(DIO.ON, true.ToDIO());
            Assert.Equal(1e9, FrequencyUnitEnum.GHz.GetScale());
            // Next and Previous stop at the ends: GHz has no next and Hz no previous, so each
            // returns itself.
            Assert.Equal(FrequencyUnitEnum.GHz, FrequencyUnitEnum.GHz.Next());
            Assert.Equal(FrequencyUnitEnum.KHz, FrequencyUnitEnum.MHz.Previous());
            Assert.Equal(FrequencyUnitEnum.Hz, FrequencyUnitEnum.Hz.Previous());
            Assert.Equal(2u, SParameterEnum.S21.GetInputPort());
            Assert.Equal(1u, SParameterEnum.S21.GetOutputPort());
            Assert.Equal(TouchStoneParameter.Y, SParameterEnum.Y12.GetTouchStoneParameter());
        }
    }
}
