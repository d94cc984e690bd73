/*
 * Exercises the connector framework through a minimal subclass and the folder connector: property
 * storage, error recording with its numeric codes, the log and break callbacks, default lifecycle
 * results, the merge rules of import items, and a full enumerate-check-load pass over a temporary
 * folder. Each test builds its own connector, so no state is shared between tests, and the folder
 * test creates and deletes its own directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mivomex.Trip.ConnectorFramework;
using Xunit;

namespace Mivomex.Tests
{
    /// <summary>
    /// Stands for a connector writer's subclass; the enumeration is not used by these tests.
    /// </summary>
    public class TestConnector : ImportConnector
    {
        /// <summary>
        /// Each log callback call lands here as one "level code message userdata" string, so tests
        /// can compare whole log lines.
        /// </summary>
        public List<string> Log = new List<string>();

        public TestConnector()
        {
            // Registered with userdata "u", which is why every expected log line ends in " u".
            SetLogCallback((level, code, msg, userdata) => Log.Add(level + " " + code + " " + msg + " " + userdata), "u");
        }

        /// <summary>
        /// Fail and Throw only make the protected SetError and ThrowError reachable from the tests.
        /// </summary>
        public int Fail(ConnectorReturnCode code, string msg) { return SetError(code, msg); }
        public void Throw(ConnectorReturnCode code, string msg) { ThrowError(code, msg); }
        /// <summary>
        /// The data-source overrides return null or 0 so the class can be instantiated; no test
        /// enumerates items through them.
        /// </summary>
        public override Object Connect(bool active) { return null; }
        public override void Disconnect(Object dsref) { }
        public override ImportItem FirstItem(Object dsref) { return null; }
        public override ImportItem NextItem(Object dsref) { return null; }
        public override int CheckItem(Object dsref, ImportItem item) { return 0; }
        public override int LoadItem(Object dsref, ImportItem item) { return 0; }
    }

    public class ConnectorFrameworkTests
    {
        [Fact]
        public void PropertiesAreStoredOverwrittenAndMissingOnesAreNull()
        {
            TestConnector c = new TestConnector();
            // Setting the same name twice returns 0 both times and the second value wins; lookup
            // is case-sensitive, so "Folder" is neither present nor readable.
            Assert.Equal(0, c.SetConnectorProperty("folder", "a"));
            Assert.Equal(0, c.SetConnectorProperty("folder", "b"));
            Assert.True(c.HasConnectorProperty("folder"));
            Assert.Equal("b", c.GetConnectorProperty("folder"));
            Assert.False(c.HasConnectorProperty("Folder"));
            Assert.Null(c.GetConnectorProperty("Folder"));

            // A null name yields 3999 rather than an exception, and the recorded error message
            // carries the ArgumentNullException's text.
            Assert.Equal(3999, c.SetConnectorProperty(null, "x"));
            string msg = null;
            Assert.Equal(3999, c.GetLastConnectorError(ref msg));
            Assert.Contains("ArgumentNullException", msg);
        }

        [Fact]
        public void ErrorsAreRecordedLoggedAndThrownWithTheirCode()
        {
            TestConnector c = new TestConnector();
            // Config maps to 3009 and is logged at level 2; the following Success call adds no log
            // line, which is why only one entry is expected.
            Assert.Equal(3009, c.Fail(ConnectorReturnCode.Config, "bad config"));
            c.Fail(ConnectorReturnCode.Success, "");
            Assert.Equal(new[] { "2 3009 bad config u" }, c.Log);

            // ThrowError both records the error, as GetLastConnectorError then shows, and throws
            // it with code 3023 for Timeout.
            ConnectorException ex = Assert.Throws<ConnectorException>(() => c.Throw(ConnectorReturnCode.Timeout, "slow"));
            Assert.Equal(3023, ex.Code);
            Assert.Equal("slow", ex.Message);
            string msg = null;
            Assert.Equal(3023, c.GetLastConnectorError(ref msg));
            Assert.Equal("slow", msg);
            Assert.Equal(3023, c.GetLastConnectorErrorCode());
        }

        [Fact]
        public void LogDebugUsesLevelFiveAndCutsLongMessages()
        {
            TestConnector c = new TestConnector();
            string[] got = new string[2];
            c.SetLogCallback((level, code, msg, userdata) => { got[0] = level + " " + code; got[1] = msg; }, null);
            // 70000 characters are cut to 65534 before reaching the callback, while a message of
            // exactly 65534 passes whole; debug lines use level 5 and code 0.
            c.LogDebug(new string('x', 70000));
            Assert.Equal("5 0", got[0]);
            Assert.Equal(65534, got[1].Length);
            c.LogDebug(new string('y', 65534));
            Assert.Equal(65534, got[1].Length);

            // With the callback cleared, logging, even a null message, must not throw.
            c.SetLogCallback(null, null);
            c.LogDebug(null);
        }

        [Fact]
        public void BreakSignalAsksTheCallbackWithItsUserdata()
        {
            TestConnector c = new TestConnector();
            Assert.False(c.IsBreakSignalled);
            // IsBreakSignalled passes the userdata given here to the callback each time it is
            // read, so the same callback answers true for "stop" and false for "go".
            c.SetCheckBreakCallback(userdata => "stop".Equals(userdata), "stop");
            Assert.True(c.IsBreakSignalled);
            c.SetCheckBreakCallback(userdata => "stop".Equals(userdata), "go");
            Assert.False(c.IsBreakSignalled);
        }

        [Fact]
        public void DefaultsSucceedAndDescribePropertyIsNotSupported()
        {
            TestConnector c = new TestConnector();
            // InitializeConnector returns 0 and clears the earlier Busy error;
            // UninitializeConnector also returns 0 after an error.
            c.Fail(ConnectorReturnCode.Busy, "busy");
            Assert.Equal(0, c.InitializeConnector());
            Assert.Equal(0, c.GetLastConnectorErrorCode());
            c.Fail(ConnectorReturnCode.Busy, "busy");
            Assert.Equal(0, c.UninitializeConnector());

            string name, value, comment;
            bool assign;
            // Index 0 is answered with 3006; the concatenation only proves that name, value and
            // comment are each empty or null.
            Assert.Equal(3006, c.DescribeProperty(0, out name, out value, out assign, out comment));
            Assert.Equal("", name + value + comment);
            Assert.False(assign);
        }

        [Fact]
        public void ItemRenameChecksumAndTimestampRules()
        {
            // An OldId equal to Id apart from case counts as an update, a different one as a
            // rename.
            ImportItem item = new ImportItem("Doc");
            item.OldId = "doc";
            Assert.Equal(ChangeType.Updated, item.Change);
            item.OldId = "old";
            Assert.Equal(ChangeType.Renamed, item.Change);

            // A null checksum reads back as an empty string.
            item.Checksum = null;
            Assert.Equal("", item.Checksum);

            // Without a timestamp the value reads as DateTime.MinValue, and setting
            // DateTime.MaxValue also leaves HasTimestamp false.
            Assert.False(item.HasTimestamp);
            Assert.Equal(DateTime.MinValue, item.Timestamp);
            item.Timestamp = new DateTime(2020, 1, 2);
            Assert.True(item.HasTimestamp);
            item.Timestamp = DateTime.MaxValue;
            Assert.False(item.HasTimestamp);
        }

        [Fact]
        public void ItemLinksAndAccessEntriesMergeAndValuesDoNot()
        {
            ImportItem item = new ImportItem("a");
            // A second link with the same id adds no entry, and whichever order blocked and
            // unblocked arrive in, both links end unblocked.
            item.AddLink(new ItemLink("l1", true));
            item.AddLink(new ItemLink("l1", false));
            item.AddLink(new ItemLink("l2", false));
            item.AddLink(new ItemLink("l2", true));
            Assert.All(item.Links, link => Assert.False(link.Blocked));
            Assert.Equal(2, item.Links.Count);

            // Entries are matched by id ignoring case and a null entry is skipped, leaving two:
            // Bob still denies after the allowing BOB entry, and the Ann entry ends as the group
            // entry with id "ann".
            item.AddAccess(new AccessControlEntry("Bob", false, true));
            item.AddAccess(new AccessControlEntry("BOB", false, false));
            item.AddAccess(new AccessControlEntry("Ann", false, false));
            item.AddAccess(new AccessControlEntry("ann", true, false));
            item.AddAccess(null);
            Assert.Equal(2, item.AccessControlList.Count);
            Assert.Contains(item.AccessControlList, ace => ace.Id == "Bob" && ace.Deny);
            Assert.Contains(item.AccessControlList, ace => ace.Id == "ann" && ace.Group);

            // Unlike links and access entries, a second value of the same name is refused with
            // ArgumentException.
            item.AddValue(new ItemValue("v"));
            Assert.Throws<ArgumentException>(() => item.AddValue(new ItemValue("v")));
        }

        [Fact]
        public void ValueSetDataCopiesAStreamToItsEnd()
        {
            byte[] bytes = new byte[20000];
            new Random(1).NextBytes(bytes);
            MemoryStream stream = new MemoryStream(bytes);
            // Starting at position 100, SetData copies only the remaining 19900 bytes and marks
            // the value binary; the fixed Random seed keeps the data the same on every run.
            stream.Position = 100;
            ItemValue value = new ItemValue("content");
            value.SetData(stream);
            Assert.True(value.IsBinary);
            Assert.False(value.IsString);
            Assert.Equal(bytes[100..], (byte[])value.Data);
        }

        [Fact]
        public void FolderConnectorListsAndLoadsTheFilesOfItsFolder()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "b.txt"), "bee");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            FolderConnector.FolderImportConnector c = new FolderConnector.FolderImportConnector();
            // The folder connector takes its folder from the "folder" property, which must be set
            // before Connect.
            c.SetConnectorProperty("folder", folder);
            object dsref = c.Connect(true);
            List<string> got = new List<string>();
            // FirstItem starts the listing and NextItem returns null at its end; items come in
            // name order even though b.txt was written first.
            for (ImportItem item = c.FirstItem(dsref); item != null; item = c.NextItem(dsref))
            {
                Assert.Equal(0, c.CheckItem(dsref, item));
                Assert.Equal(0, c.LoadItem(dsref, item));
                // For these files the checksum text and the loaded data length both equal the file
                // size, 1 and 3 bytes.
                got.Add(item.Id + " " + item.Checksum + " " + ((byte[])item.Values[0].Data).Length + " " + item.HasTimestamp);
            }
            Assert.Equal(new[] { "a.txt 1 1 True", "b.txt 3 3 True" }, got);
            // Calling FirstItem again yields a.txt, which is then deleted so that CheckItem
            // reports 3024.
            ImportItem gone = c.FirstItem(dsref);
            File.Delete(Path.Combine(folder, "a.txt"));
            Assert.Equal(3024, c.CheckItem(dsref, gone));
            Directory.Delete(folder, true);
            // Connecting to a folder that no longer exists throws with code 3002.
            Assert.Equal(3002, Assert.Throws<ConnectorException>(() => c.Connect(true)).Code);
        }
    }
}
