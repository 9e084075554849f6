/*
 * Runs the StpDif program end to end against small XML space files. Each test gets a fresh
 * temporary folder holding old.stp and a new.stp that differs from it by five changed values and
 * one renamed room. Run switches the current directory to the bin subfolder, invokes the program's
 * entry point with command-line arguments and returns the console text; the tests then read
 * out.xml or out.stp. The last test calls NamesDif directly.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using DifStp;
using Xunit;

namespace StpDif.Tests
{
    //DifStp works on "../", so each test runs Main from a bin folder below its own data folder
    public class StpDifTests : IDisposable
    {
        private const String OldStp = @"<spaceTime>
  <building id='North'><property name='capacity' type='0'>20</property></building>
  <room id='N101' parent='North'>
    <property name='resourceLimit' type='0'>4</property>
    <property name='rent' type='6'>150</property>
    <property name='label' type='2' default='true'>N 101</property>
    <property name='area' type='0' derived='true'>30</property>
  </room>
  <room id='Gone'><property name='rent' type='6'>1</property></room>
  <request id='Lecture1'><property name='attendees' type='0'>35</property></request>
</spaceTime>";

        /// <summary>
        /// A new Guid is made for each instance, and xUnit builds one instance per test, so tests
        /// never share files; Dispose then deletes the whole tree recursively.
        /// </summary>
        private String _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public StpDifTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "bin"));
            File.WriteAllText(Path.Combine(_dir, "old.stp"), OldStp);
            // Changes resourceLimit from 4 to 5, rent from 150 to 175, the default label, the
            // derived area from 30 to 31 and attendees from 35 to 40, and renames room Gone to
            // New; North's capacity stays 20.
            String newStp = OldStp.Replace(">4<", ">5<").Replace(">150<", ">175<").Replace("N 101<", "N 101b<")
                .Replace(">30<", ">31<").Replace(">35<", ">40<").Replace("'Gone'", "'New'");
            File.WriteAllText(Path.Combine(_dir, "new.stp"), newStp);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private String Capture(Action action)
        {
            StringWriter sw = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(sw);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that a run which throws does not leave later console
                // output going into the writer.
                Console.SetOut(stdout);
            }
            return sw.ToString();
        }

        private String Run(params String[] args)
        {
            Directory.SetCurrentDirectory(Path.Combine(_dir, "bin"));
            // args is wrapped in an object array so the string array reaches Main as its single
            // parameter instead of being spread as several arguments.
            return Capture(() => typeof(DifStp.StpDif).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }

        private String Diffs(params String[] args)
        {
            Run(args);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(_dir, "out.xml"));
            String result = "";
            // The expected strings show each diff's text as old and new value run together, so a
            // rent change from 150 to 175 reads as 150175.
            foreach (XmlElement d in doc.DocumentElement.SelectNodes("diff"))
                result += d.GetAttribute("node") + "." + d.GetAttribute("property") + ":" + d.InnerText + " ";
            return result.Trim();
        }

        private String Value(XmlDocument stp, String node, String property)
        {
            return stp.SelectSingleNode("*/*[@id='" + node + "']/property[@name='" + property + "']").InnerText;
        }

        [Fact]
        public void DifferenceReportsWhatIsAskedFor()
        {
            // With no filter only the room's whole-number and money changes are expected, not the
            // default label, the derived area, the request or the renamed room; r keeps only the
            // money one, a only the whole-number one, and e reports the request instead.
            Assert.Equal("N101.rent:150175 N101.resourceLimit:45", Diffs("d", "old.stp", "new.stp"));
            Assert.Equal("N101.rent:150175", Diffs("d", "old.stp", "new.stp", "r"));
            Assert.Equal("N101.resourceLimit:45", Diffs("d", "old.stp", "new.stp", "a"));
            Assert.Equal("Lecture1.attendees:3540", Diffs("d", "old.stp", "new.stp", "e"));

            // The new rent holds markup as escaped text, so the diff has to keep it as text for
            // InnerText to give it back unchanged.
            File.WriteAllText(Path.Combine(_dir, "markup.stp"), OldStp.Replace(">150<", ">A &amp; B &lt;v2&gt;1&lt;/v2&gt;<"));
            Assert.Equal("N101.rent:150A & B <v2>1</v2>", Diffs("d", "old.stp", "markup.stp", "r"));
        }

        [Fact]
        public void ProjectWritesTheDiffOntoTheFile()
        {
            Run("d", "old.stp", "new.stp");
            Run("p", "old.stp", "out.xml");
            XmlDocument stp = new XmlDocument();
            stp.Load(Path.Combine(_dir, "out.stp"));
            Assert.Equal("5", Value(stp, "N101", "resourceLimit"));
            Assert.Equal("175", Value(stp, "N101", "rent"));

            // The first diff names its node through a room attribute and sets capacity, which N101
            // only inherits from North; the second gives a money value that is not a number.
            File.WriteAllText(Path.Combine(_dir, "hand.xml"), "<stpDiff><diff room='N101' property='capacity'><v2>30</v2></diff>"
                + "<diff node='N101' property='rent'><v2>abc</v2></diff></stpDiff>");
            Run("p", "old.stp", "hand.xml");
            stp.Load(Path.Combine(_dir, "out.stp"));
            // Capacity must be written as N101's own property while North keeps 20, and the
            // non-numeric rent leaves the old 150 in place.
            Assert.Equal("30", Value(stp, "N101", "capacity"));
            Assert.Equal("20", Value(stp, "North", "capacity"));
            Assert.Equal("150", Value(stp, "N101", "rent"));
        }

        [Fact]
        public void WrongArgumentsAndMissingFilesAreReported()
        {
            // Too few arguments print usage and a missing input file is named in the output;
            // neither run may write out.xml.
            Assert.StartsWith("usage:", Run("d", "old.stp"));
            Assert.Contains("nothere.stp", Run("d", "nothere.stp", "new.stp"));
            Assert.False(File.Exists(Path.Combine(_dir, "out.xml")));
        }

        [Fact]
        public void NamesDifSplitsAndPrintsTheNames()
        {
            NamesDif names = new NamesDif(new ArrayList { "c", "a", "b" }, new ArrayList { "d", "b", "c" });
            Assert.Equal(new object[] { "b", "c" }, names.inBoth.ToArray());
            Assert.Equal(new object[] { "a" }, names.inFirst.ToArray());
            Assert.Equal(new object[] { "d" }, names.inSecond.ToArray());

            // Carriage returns are dropped so the expected text matches under either newline
            // convention.
            Assert.Equal("In both:\nb\nc\nIn first:\na\nIn second:\nd\n", Capture(names.DebugPring).Replace("\r", ""));
        }
    }
}
