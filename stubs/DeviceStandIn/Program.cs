// Stand-in for the Wave device, not the device: it plays the device on the far end of a
// pseudo-terminal and serves a folder as the device's file system. Listings, reads, uploads and
// deletes are real file operations on that folder; the identity commands answer fixed facts.
//
// Usage: mono DeviceStandIn.exe PTY FOLDER [--extended] [--ack-push] [--no-version]
//   --extended  answer IVersion as an Extended-mode device
//   --no-version  answer IVersion as an unknown command, in one line
//   --ack-push  answer IPush with +ACK and the port the device waits at
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

internal static class DeviceStandIn {
    private const char Marker = '\u0010';
    private static readonly byte[] Ack = { 0x7f, 1, 0, 0x42, 0x06, 0x7e };
    private static readonly byte[] End = { 0x7f, 1, 0, 0x42, 0x15, 0x7e };
    //Separate streams: a FileStream that is read and written writes its read buffer back.
    private static Stream input;
    private static Stream output;
    private static string root;
    private static bool extended;
    private static bool ackPush;
    private static bool noVersion;
    //Open listings and reads: the frames still to send for each handle.
    private static readonly Dictionary<int, Queue<byte[]>> handles = new Dictionary<int, Queue<byte[]>>();
    private static int nextHandle = 0x11;
    private static string uploadFile;
    private static byte[] textDownload;
    private static int textDownloadPosition;

    private static int Main(string[] args) {
        input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        root = Path.GetFullPath(args[1]);
        extended = args.Contains("--extended");
        ackPush = args.Contains("--ack-push");
        noVersion = args.Contains("--no-version");
        Console.WriteLine("device stand-in on " + args[0] + " serving " + root);
        new Thread(Receive) { IsBackground = true }.Start();
        try {
            while(true)
                Serve();
        } catch(EndOfStreamException) {
            Console.WriteLine("line closed");
            return 0;
        }
    }

    //Bytes as they arrive, -1 once the line is closed.
    private static readonly BlockingCollection<int> received = new BlockingCollection<int>();

    private static void Receive() {
        int value;
        do {
            value = input.ReadByte();
            received.Add(value);
        } while(value >= 0);
    }

    //The next byte, or -1 when none comes within the timeout in milliseconds.
    private static int ReadByte(int timeout) {
        int value;
        if(!received.TryTake(out value, timeout))
            return -1;
        if(value < 0)
            throw new EndOfStreamException();
        return value;
    }

    private static int ReadByte() {
        return ReadByte(Timeout.Infinite);
    }

    private static byte[] Read(int count) {
        byte[] data = new byte[count];
        for(int i = 0; i < count; i++)
            data[i] = (byte)ReadByte();
        return data;
    }

    private static void Reply(byte[] data) {
        output.Write(data, 0, data.Length);
        output.Flush();
    }

    private static void Reply(string text) {
        Reply(Encoding.GetEncoding(28591).GetBytes(text));
    }

    //Read one command: a frame, a length-prefixed command, or a line of text.
    private static void Serve() {
        int first = ReadByte();
        if(first == 0x7f) {
            int length = ReadByte() + ReadByte() * 256;
            byte[] rest = Read(length + 2);
            byte[] body = rest.Skip(1).Take(length).ToArray();
            if(rest[0] == 0x30)
                UploadChunk(body.Skip(2).ToArray());
            else
                FrameCommand(body.Take(body.Length - 2).ToArray());
        } else if(first == '<') {
            int length = ReadByte() + ReadByte() * 256;
            ReadByte();
            string payload = Decompress(Latin1(Read(length)));
            ReadByte();
            PrefixedCommand(payload);
        } else if(first != '\n') {
            StringBuilder line = new StringBuilder();
            // A line ends with CR, or when no byte follows for 100 ms (usbconnect and the commands
            // typed on the Command tab come without a line end).
            for(int c = first; c != '\r' && c >= 0; c = ReadByte(100))
                line.Append((char)c);
            TextCommand(line.ToString());
        }
    }

    private static string Latin1(byte[] data) {
        return Encoding.GetEncoding(28591).GetString(data);
    }

    //Undo SerialConnection.Compress.
    private static string Decompress(string text) {
        StringBuilder output = new StringBuilder();
        for(int i = 0; i < text.Length; i++) {
            if(text[i] != Marker) {
                output.Append(text[i]);
            } else if(text[i + 1] == 0) {
                output.Append(Marker);
                i++;
            } else {
                int distance = text[i + 1];
                for(int k = 0; k < text[i + 2]; k++)
                    output.Append(output[output.Length - distance]);
                i += 2;
            }
        }
        return output.ToString();
    }

    private static void TextCommand(string command) {
        Console.WriteLine("text: " + command);
        switch(noVersion && command == "IVersion" ? "unknown" : command) {
            case "IPoll":
                Reply(Ack);
                break;
            case "usbconnect":
                break;
            case "IVersion":
                Reply(extended ? ".0\r\n" : "+3.2.1 (not a scanner)\r\nWAVE-300\r\nSN 104233\r\n");
                break;
            case "IDevInfo":
                Reply(extended ? "WAVE-300 not a scanner\r\n" : "+WAVE-300 bedside monitor\r\n");
                break;
            case "IIdentity":
                Reply("WAVE;WAVE-300;SN104233;Ward 4\r\n");
                break;
            case "ISystemInfo":
                Reply("+Wave OS 5.1;build 2231\r\n");
                break;
            case "INext":
                int count = Math.Min(1024, textDownload.Length - textDownloadPosition);
                byte[] content = new byte[13 + count];
                content[9] = (byte)count;
                content[10] = (byte)(count >> 8);
                Array.Copy(textDownload, textDownloadPosition, content, 13, count);
                textDownloadPosition += count;
                Reply(Frame(content));
                break;
            default:
                Reply("INVALID_COMMAND_MSG\r\n");
                break;
        }
    }

    private static void PrefixedCommand(string command) {
        Console.WriteLine("command: " + command);
        if(command.StartsWith("IPush,")) {
            Reply(ackPush ? "+ACK IPORT:50123;WLEN:1492\r\n" : "+OK\r\n");
        } else if(command.StartsWith("RM,")) {
            string path = Local(command.Substring(3));
            if(Directory.Exists(path))
                Directory.Delete(path, true);
            else if(File.Exists(path))
                File.Delete(path);
            Reply(Ack);
        } else if(command.StartsWith("IWrite,")) {
            uploadFile = Local(command.Substring(7));
            Directory.CreateDirectory(Path.GetDirectoryName(uploadFile));
            File.WriteAllBytes(uploadFile, new byte[0]);
            Reply(Ack);
        } else if(command.StartsWith("IGet,\"")) {
            textDownload = File.ReadAllBytes(Local(command.Substring(6).TrimEnd('"')));
            textDownloadPosition = 0;
            Reply("+OK\r\n");
        } else if(command.StartsWith("IRefresh") || command.StartsWith("IInstall,") || command.StartsWith("IStart,") || command.StartsWith("IDone,")) {
            Reply("+OK\r\n");
        } else {
            Reply("INVALID_COMMAND_MSG\r\n");
        }
    }

    private static void UploadChunk(byte[] chunk) {
        using(FileStream file = new FileStream(uploadFile, FileMode.Append))
            file.Write(chunk, 0, chunk.Length);
        Reply(Ack);
    }

    private static void FrameCommand(byte[] content) {
        if(content.Length >= 8 && content[1] == 0 && (content[0] == 1 || content[0] == 2 || content[0] == 9 || content[0] == 10)) {
            int handle = content[4] | content[5] << 8;
            Queue<byte[]> frames;
            handles.TryGetValue(handle, out frames);
            if(content[0] == 1 || content[0] == 9) {
                handles.Remove(handle);
                Reply(Ack);
            } else {
                Reply(frames != null && frames.Count > 0 ? frames.Dequeue() : End);
            }
            return;
        }
        string text = Decompress(Latin1(content));
        Console.WriteLine("frame: " + text.Replace('\u0013', ' '));
        int quote = text.IndexOf('"');
        string path = Local(text.Substring(quote + 1).TrimEnd('"'));
        // A folder that is not there is refused, as a file that is not there is.
        if(text.StartsWith("LIST\u0013") && Directory.Exists(path))
            Open(Listing(path));
        else if(text.StartsWith("OPEN") && File.Exists(path))
            Open(Chunks(File.ReadAllBytes(path)));
        else
            Reply(Ack);
    }

    //Answer an open with a new handle for the frames.
    private static void Open(Queue<byte[]> frames) {
        int handle = nextHandle;
        nextHandle = nextHandle == 0x7f ? 0x11 : nextHandle + 1;
        handles[handle] = frames;
        byte[] content = new byte[8];
        content[0] = 0x8a;
        content[2] = 4;
        content[4] = (byte)handle;
        Reply(Frame(content));
    }

    private static Queue<byte[]> Listing(string folder) {
        Queue<byte[]> frames = new Queue<byte[]>();
        frames.Enqueue(Entry(".", 2, 0, Directory.GetLastWriteTime(folder)));
        frames.Enqueue(Entry("..", 2, 0, Directory.GetLastWriteTime(folder)));
        foreach(string directory in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            frames.Enqueue(Entry(Path.GetFileName(directory), 2, 0, Directory.GetLastWriteTime(directory)));
        foreach(string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            frames.Enqueue(Entry(Path.GetFileName(file), 1, new FileInfo(file).Length, File.GetLastWriteTime(file)));
        return frames;
    }

    //One listing entry: type at frame byte 12, size at 16, date fields from 24, name from 48.
    private static byte[] Entry(string name, int type, long size, DateTime time) {
        byte[] content = new byte[44 + name.Length + 1];
        content[8] = (byte)type;
        content[12] = (byte)size;
        content[13] = (byte)(size >> 8);
        content[14] = (byte)(size >> 16);
        int[] fields = { time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second };
        for(int i = 0; i < fields.Length; i++) {
            content[20 + i * 4] = (byte)fields[i];
            content[21 + i * 4] = (byte)(fields[i] >> 8);
        }
        Encoding.GetEncoding(28591).GetBytes(name).CopyTo(content, 44);
        return Frame(content);
    }

    //Data frames of up to 0x26c bytes: the count at frame bytes 12-13, the data from byte 16.
    private static Queue<byte[]> Chunks(byte[] data) {
        Queue<byte[]> frames = new Queue<byte[]>();
        for(int position = 0; position < data.Length; position += 0x26c) {
            int count = Math.Min(0x26c, data.Length - position);
            byte[] content = new byte[12 + count];
            content[8] = (byte)count;
            content[9] = (byte)(count >> 8);
            Array.Copy(data, position, content, 12, count);
            frames.Enqueue(Frame(content));
        }
        return frames;
    }

    //0x7f, length, 0x42, content, CRC-16 (polynomial 0x8005, start 0xffff, high byte first), 0x7e.
    private static byte[] Frame(byte[] content) {
        ushort crc = 0xffff;
        foreach(byte value in content) {
            crc ^= (ushort)(value << 8);
            for(int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x8005) : (ushort)(crc << 1);
        }
        int length = content.Length + 2;
        List<byte> frame = new List<byte> { 0x7f, (byte)length, (byte)(length >> 8), 0x42 };
        frame.AddRange(content);
        frame.Add((byte)(crc >> 8));
        frame.Add((byte)crc);
        frame.Add(0x7e);
        return frame.ToArray();
    }

    //The device path in the served folder; runs of separators count as one.
    private static string Local(string path) {
        string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? root : Path.Combine(root, Path.Combine(parts));
    }
}
