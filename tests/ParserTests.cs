/*
 * Tests a line parser by feeding it text lines and comparing the events raised by its Gripper
 * client, flattened to strings, against expected lists. It also calls the parser's check helpers
 * directly. The constructor subscribes both event handlers to one shared list before building the
 * Parser. Each Parse call clears that list first and returns a copy, so one test can make several
 * calls without their results mixing.
 */
namespace SerialLinkLib.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// Filled by the two handlers registered in the constructor and shared by every Parse call
        /// within one test instance.
        /// </summary>
        private readonly List<string> events = [];
        private readonly Parser parser;

        public ParserTests()
        {
            // Only the view half of the tuple is kept, since these tests check raised events, not
            // the calls made on the view.
            var client = new Gripper(RecordingView.Create().View);
            client.CommandReturnEvent += (_, e) =>
            {
                var c = (CommandReturnEventArgs)e;
                // Command events become "Type Command Status"; for example, "ACK GRIP" is expected
                // to give "0 GRIP 0".
                events.Add($"{c.Type} {c.Command} {c.Status}");
            };
            client.QueryReturnEvent += (_, e) =>
            {
                var q = (QueryReturnEventArgs)e;
                // Query events become Command[Index,IndexValid]=Result, so the unindexed
                // "POS=12.5" shows index 0 with IndexValid False.
                events.Add($"{q.Command}[{q.Index},{q.IndexValid}]={q.Result}");
            };
            parser = new Parser(client);
        }

        private List<string> Parse(string line)
        {
            events.Clear();
            parser.Parse(line);
            // The copy keeps the returned list intact when the next Parse call clears the shared
            // list.
            return [.. events];
        }

        [Fact]
        public void Ack_WithAndWithoutCommandName()
        {
            Assert.Equal(["0 GRIP 0"], Parse("ACK GRIP"));
            Assert.Equal(["0 ACK 0"], Parse("ACK"));
            // An unknown command name after ACK yields no event at all, while a bare ACK still
            // yields one.
            Assert.Empty(Parse("ACK GRAB"));
        }

        [Fact]
        public void Err_RaisesTheLineThenCommandAndStatus()
        {
            Assert.Equal(["3 ERR 7 0"], Parse("ERR 7"));
            // A known command name adds a second event under that command with the numeric status,
            // while "GRAB" or a non-numeric status gives only the ERR line's own event.
            Assert.Equal(["3 ERR GRIP 18 0", "3 GRIP 18"], Parse("ERR GRIP 18"));
            Assert.Equal(["3 ERR PARSER 14 0", "3 PARSER 14"], Parse("ERR PARSER 14"));
            Assert.Equal(["3 ERR GRAB 18 0"], Parse("ERR GRAB 18"));
            Assert.Equal(["3 ERR GRIP x 0"], Parse("ERR GRIP x"));
        }

        [Fact]
        public void Values_PlainAndIndexed()
        {
            Assert.Equal(["POS[0,False]=12.5"], Parse("POS=12.5"));
            // Only the first '=' separates name from value, so "a=b" stays whole in the result.
            Assert.Equal(["ID[0,False]=a=b"], Parse("ID=a=b"));
            Assert.Equal(["LOG[3,True]=[7,1,0,\"x\"]"], Parse("LOG[3]=[7,1,0,\"x\"]"));
        }

        [Fact]
        public void InvalidLines_RaiseNothing()
        {
            Assert.Empty(Parse("AC"));
            Assert.Empty(Parse("hello"));
            Assert.Empty(Parse("pos=1"));
            Assert.Empty(Parse("LOG[99999999999]=1"));
        }

        [Fact]
        public void CheckScalars()
        {
            Assert.True(Parser.CheckInt("-5", out int i) && i == -5);
            Assert.False(Parser.CheckInt("1.5", out _));
            Assert.True(Parser.CheckUInt("7", out uint u) && u == 7);
            Assert.False(Parser.CheckUInt("-1", out _));
            // Any nonzero value in byte range counts as true, and 256 is rejected.
            Assert.True(Parser.CheckBool("2", out bool b) && b);
            Assert.True(Parser.CheckBool("0", out b) && !b);
            Assert.False(Parser.CheckBool("256", out _));
            Assert.True(parser.CheckFloat("1.5", out float f) && f == 1.5f);
            Assert.False(parser.CheckFloat("abc", out _));
            Assert.True(Parser.CheckString("\"\"", out string s) && s == "");
            Assert.False(Parser.CheckString("\"", out _));
        }

        [Fact]
        public void CheckArrays()
        {
            Assert.True(Parser.CheckUIntArray("[1,2]", out uint[] u) && u.SequenceEqual([1u, 2u]));
            Assert.False(Parser.CheckUIntArray("[1,-2]", out _));
            Assert.True(Parser.CheckIntArray("[]", out int[] i) && i.Length == 0);
            Assert.False(Parser.CheckIntArray("1,2", out _));
            Assert.True(Parser.CheckFloatArray("[0.5,2]", out float[] f) && f.SequenceEqual([0.5f, 2f]));
            Assert.False(Parser.CheckFloatArray("[x]", out _));
            byte[] bytes = [];
            Assert.True(Parser.CheckByteArray("[0A,FF]", ref bytes) && bytes.SequenceEqual<byte>([10, 255]));
            // Bad hex digits throw FormatException instead of returning false as the other checks
            // do.
            Assert.Throws<FormatException>(() => Parser.CheckByteArray("[GG]", ref bytes));
            Assert.True(Parser.CheckStringArray("[\"a\",\"b,c\"]", out string[] s) && s.SequenceEqual(["a", "b,c"]));
            Assert.False(Parser.CheckStringArray("[a,b]", out _));
        }

        [Fact]
        public void CheckVector_KeepsQuotedAndNestedCommas()
        {
            // Commas inside quotes or nested brackets don't split elements, and each element keeps
            // its quotes and brackets.
            Assert.True(Parser.CheckVector("[1,\"a,b\",[2,3]]", out List<string> v));
            Assert.Equal(["1", "\"a,b\"", "[2,3]"], v);
            Assert.True(Parser.CheckVector("[]", out v) && v.Count == 0);
            Assert.False(Parser.CheckVector("1,2", out _));
        }
    }
}
