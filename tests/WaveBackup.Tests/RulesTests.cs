/*
 * Unit tests of logic that needs no window: list sorting, wildcard matching, frame wrapping and
 * splitting, checksums, payload offsets and size totals. The assembly attribute turns off parallel
 * runs for every test class, since the window tests share static DeviceClient state, one port path
 * and fixed files under /tmp.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Rules that need no device and no window.
public class RulesTests {
    private static ListViewItem Row(params string[] cells) {
        ListViewItem item = new ListViewItem(cells[0]);
        for(int i = 1; i < cells.Length; i++)
            item.SubItems.Add(cells[i]);
        return item;
    }

    [Fact]
    public void ListSortingComparesTextNumbersAndDatesAndReverses() {
        ListItemComparer sorter = new ListItemComparer();
        ListViewItem a = Row("beta", "", "", "", "01/02/2026 10:00:00", "-", "9", "");
        ListViewItem b = Row("Alpha", "", "", "", "12/01/2025 10:00:00", "-", "10", "");
        sorter.sort_column(0);
        Assert.True(sorter.Compare(b, a) < 0);
        // Choosing the same column again reverses the order. Choosing column 6 next starts
        // ascending again, because 9 must sort before 10.
        sorter.sort_column(0);
        Assert.True(sorter.Compare(b, a) > 0);
        sorter.sort_column(6);
        // Numeric mode matters here because text order would put "10" before "9".
        sorter.sort_numeric(true);
        Assert.True(sorter.Compare(a, b) < 0);
        sorter.sort_numeric(false);
        sorter.sort_column(4);
        // By text, "01/02/2026" sorts before "12/01/2025"; date mode must put the 2025 date first.
        sorter.sort_date(true);
        Assert.True(sorter.Compare(b, a) < 0);
        sorter.sort_column(5);
        Assert.Equal(0, sorter.Compare(a, b));
    }

    [Fact]
    public void WildcardMatch() {
        // Star matches any run and question mark exactly one character, case is ignored, and the
        // dot is literal, as the six cases show.
        Assert.True(AppState.MatchesPattern("events_last.txt", "*last.txt*"));
        Assert.True(AppState.MatchesPattern("LAST.TXT.old", "*last.txt*"));
        Assert.True(AppState.MatchesPattern("log1.txt", "log?.txt"));
        Assert.False(AppState.MatchesPattern("log12.txt", "log?.txt"));
        Assert.False(AppState.MatchesPattern("events.log", "*last.txt*"));
        Assert.False(AppState.MatchesPattern("logAtxt", "log.txt"));
    }

    [Fact]
    public void WrappedFrameIsValidAndSplits() {
        DeviceClient client = new DeviceClient();
        byte[] frame = client.WrapFrame(new byte[] { 10, 0, 4, 0, 7, 1, 0, 0 });
        // Eight content bytes give a 15-byte frame; the content reappears from byte 4, and the
        // last byte is 0x7e.
        Assert.Equal(15, frame.Length);
        Assert.Equal(new byte[] { 0x7f, 10, 0, 0x42, 10, 0, 4, 0, 7, 1 }, new List<byte>(frame).GetRange(0, 10).ToArray());
        Assert.Equal(0x7e, frame[14]);
        Assert.True(client.IsValidFrame(frame));
        Assert.True(client.IsValidFrame(new byte[] { 0x7f, 1, 0, 0x42, 6, 0x7e }));
        Assert.False(client.IsValidFrame(new byte[] { 0x7f, 1, 0, 0x42, 0x7e }));

        byte[] broken = (byte[])frame.Clone();
        broken[12] ^= 0xff;
        broken[13] ^= 0xff;
        // Flipping bytes 12 and 13 breaks the frame, and restoring only byte 12 still leaves it
        // invalid.
        Assert.False(client.IsValidFrame(broken));
        broken[12] = frame[12];
        Assert.False(client.IsValidFrame(broken));

        byte[] joined = new byte[frame.Length + 6];
        frame.CopyTo(joined, 0);
        new byte[] { 0x7f, 1, 0, 0x42, 6, 0x7e }.CopyTo(joined, frame.Length);
        List<byte[]> frames = client.SplitFrames(joined);
        Assert.Equal(2, frames.Count);
        Assert.Equal(frame, frames[0]);
        Assert.Equal(6, frames[1].Length);

        // Zeroing the last byte of the first frame leaves no valid split, so the result is null,
        // as it is for a three-byte fragment.
        joined[14] = 0;
        Assert.Null(client.SplitFrames(joined));
        Assert.Null(client.SplitFrames(new byte[] { 0x7f, 1, 0 }));
    }

    [Fact]
    public void ExecutableChecksumIsTheStandardCrc16() {
        // 0xBB3D is the check value of the common CRC-16 for the ASCII digits 1 to 9, which this
        // class must produce.
        Assert.Equal(0xBB3D, new Crc32Calculator().ComputeChecksum(System.Text.Encoding.ASCII.GetBytes("123456789")));
    }

    [Fact]
    public void PayloadStartsAtByte16() {
        DeviceClient client = new DeviceClient();
        byte[] content = new byte[12 + 5];
        for(int i = 0; i < 5; i++)
            content[12 + i] = (byte)(i + 1);
        content[8] = 5;
        byte[] frame = client.WrapFrame(content);
        // 17 content bytes plus the 7 that WrapFrame adds give 24; content index 12 lands at frame
        // byte 16, and content[8] lands at frame byte 12.
        Assert.Equal(24, frame.Length);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, client.ExtractPayload(frame));
        Assert.Null(client.ExtractPayload(new byte[19]));

        byte[] large = new byte[300];
        large[12] = 0x10;
        large[13] = 0x01;
        large[16] = 9;
        byte[] payload = client.ExtractPayload(large);
        // Bytes 12 and 13 are read little-endian as the payload length: 0x10 + 0x01 * 256 = 272,
        // taken from byte 16 onward.
        Assert.Equal(272, payload.Length);
        Assert.Equal(9, payload[0]);
    }

    [Fact]
    public void TotalsCountEveryLevel() {
        BackupEntry root = Folder("root", File("a", 10), Folder("sub", File("b", 5), File("c", 7)), Folder("empty"));
        // 22 is 10 + 5 + 7 from every level below root. 5 counts a, sub, b, c and empty but not
        // root, and a lone file totals 0.
        Assert.Equal(22L, root.GetTotalSize());
        Assert.Equal(5, root.CountItems());
        Assert.Equal(0L, File("a", 10).GetTotalSize());
    }

    internal static BackupEntry File(string name, long size) {
        BackupEntry entry = new BackupEntry();
        entry.SetName(name);
        entry.SetSize(size);
        entry.SetKind(EntryType.File);
        return entry;
    }

    internal static BackupEntry Folder(string name, params BackupEntry[] children) {
        BackupEntry entry = new BackupEntry();
        entry.SetName(name);
        entry.SetKind(EntryType.Directory);
        entry.SetChildren(new List<BackupEntry>(children));
        return entry;
    }
}
