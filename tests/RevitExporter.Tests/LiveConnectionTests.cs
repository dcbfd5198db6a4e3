/*
 * Drives one LiveConnection as the writer, which creates a named channel, adds blocks, buffers and
 * stats and commits, and a second LiveConnection in the same process as the reader, which opens
 * the channel by that name and checks what it finds. Each test makes its own channel name and
 * keeps the writer open for the whole test while the reader opens it. The tests cover a full round
 * trip of surface, geometry and stats, how the stats text is replaced, freeing a deleted block's
 * slot and buffers, and the results of creating a name twice or opening an unknown one.
 */
using LiveSyncAPI;
using Xunit;

namespace RevitExporter.Tests
{
    /// <summary>
    /// The channel end to end in one process: the add-in's side creates, a Lordero-side reader opens.
    /// </summary>
    public class LiveConnectionTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so no two tests ever share a channel
        /// name.
        /// </summary>
        static string NewName() => "test-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void ReaderSeesBlocksGeometryAndStats()
        {
            string name = NewName();
            using var server = new LiveConnection();
            // Create returns 0 on success; the reader's Open below is checked against the same
            // code.
            Assert.Equal(0, server.Create(name, 16));
            var surface = server.CreateBlock<BlockSurface>((uint)BlockType.surface);
            surface.Name = "Brick";
            surface.Color = 0xff8040;
            // Size traced: 8 floats per point (3 position, 3 normal, 2 uv) × 3 points × 4 bytes =
            // 96, plus 3 four-byte indices = 12, plus 12 more, so 120 bytes.
            surface.GeometrySize = 12 + 8 * 3 * 4 + 3 * 4;
            // The buffer is created against the block's id, and its id is stored in the block, so
            // a reader can reach the geometry from the block alone.
            surface.GeometryBufferId = server.CreateBuffer(surface.BlockId, surface.GeometrySize);
            var geometry = new Geometry(server.OpenBuffer(surface.GeometryBufferId));
            // The counts are set before the Set calls, which write arrays of exactly these
            // lengths.
            geometry.PointCount = 3;
            geometry.IndexCount = 3;
            geometry.UvSetCount = 1;
            geometry.SetPoints(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 });
            geometry.SetNormals(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 });
            geometry.SetUvs(new float[] { 0, 0, 1, 0, 0, 1 });
            geometry.SetIndices(new[] { 0, 1, 2 });
            server.SendStats(new Dictionary<string, Tuple<JsonDataType, string>> {
                { "toolName", Tuple.Create(JsonDataType.String, "Revit 2024") },
                { "vertexCount", Tuple.Create(JsonDataType.Integer, "3") } });
            // Committed only after every block, buffer and stats write is done, and before any
            // reader opens.
            server.CommitConnection();

            using var reader = new LiveConnection();
            Assert.Equal(0, reader.Open(name));
            Assert.Contains(name, reader.GetActiveConnections());
            // Exactly one surface: the one made above.
            var read = Assert.Single(reader.GetBlocks<BlockSurface>((uint)BlockType.surface));
            Assert.Equal("Brick", read.Name);
            Assert.Equal(0xff8040u, read.Color);
            // No view block is made in this test, so Create itself must supply the single viewSync
            // block.
            Assert.Single(reader.GetBlocks<BlockView>((uint)BlockType.viewSync));
            var readGeometry = new Geometry(reader.OpenBuffer(read.GeometryBufferId));
            // Init is called before any Get, on the buffer the writer filled through its own
            // Geometry.
            readGeometry.Init();
            Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, readGeometry.GetPoints());
            Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }, readGeometry.GetNormals());
            Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1 }, readGeometry.GetUvs());
            Assert.Equal(new[] { 0, 1, 2 }, readGeometry.GetIndices());
            string stats = "";
            reader.GetStatsString(ref stats);
            // The space in the tool name reads back as '+', and the Integer-typed count is written
            // unquoted while the String value is quoted.
            Assert.Equal("{\"toolName\":\"Revit+2024\",\"vertexCount\":3}", stats);
        }

        /// <summary>
        /// The stats buffer is kept while the text fits: a shorter text after a longer one, and a
        /// text of just the buffer's size, which needs a new buffer for its terminator.
        /// </summary>
        [Theory]
        [InlineData("1")]
        [InlineData("123456789012345678901234")]
        public void StatsReadBackAsTheLastTextSent(string value)
        {
            string name = NewName();
            using var server = new LiveConnection();
            server.Create(name, 16);
            // The first text, {"a":123456789}, is 15 characters; the second is 7 characters for
            // "1" and 30 for the 24-digit value, so one case shrinks and the other grows.
            server.SendStats(new Dictionary<string, Tuple<JsonDataType, string>> { { "a", Tuple.Create(JsonDataType.Integer, "123456789") } });
            server.SendStats(new Dictionary<string, Tuple<JsonDataType, string>> { { "a", Tuple.Create(JsonDataType.Integer, value) } });

            using var reader = new LiveConnection();
            reader.Open(name);
            string stats = "";
            reader.GetStatsString(ref stats);
            // Only the last SendStats is read back, with nothing of the longer first text trailing
            // a shorter second one.
            Assert.Equal("{\"a\":" + value + "}", stats);
        }

        [Fact]
        public void DeleteBlockFreesItsSlotAndBuffers()
        {
            string name = NewName();
            using var server = new LiveConnection();
            server.Create(name, 16);
            var surface = server.CreateBlock<BlockSurface>((uint)BlockType.surface);
            // 64 bytes that are never written; only the id is kept, to show the buffer is gone
            // after the delete.
            uint bufferId = server.CreateBuffer(surface.BlockId, 64);
            server.DeleteBlock(surface.BlockId);

            using var reader = new LiveConnection();
            reader.Open(name);
            Assert.Empty(reader.GetBlocks<BlockSurface>((uint)BlockType.surface));
            // Opening the id of a buffer that belonged to the deleted block throws.
            Assert.ThrowsAny<Exception>(() => reader.OpenBuffer(bufferId));
            // The freed slot is taken again by the next block.
            Assert.Equal(surface.DataOffset, server.CreateBlock<BlockSurface>((uint)BlockType.surface).DataOffset);
        }

        [Fact]
        public void SecondCreateOnANameInUseFails()
        {
            string name = NewName();
            using var first = new LiveConnection();
            first.Create(name, 16);
            using var second = new LiveConnection();
            // A second writer on a name that is already live fails with an IOException or a
            // subtype of it.
            Assert.ThrowsAny<IOException>(() => second.Create(name, 16));
            // Open on a name that was never created returns -1 rather than throwing.
            Assert.Equal(-1, second.Open(NewName()));
        }
    }
}
