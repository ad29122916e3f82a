using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using DrareNix.WaveBackup.Properties;

public sealed partial class SerialConnection {
    /// <summary>
    /// Time without new bytes that ends a text reply, in milliseconds. A reply that starts with
    /// 0x7f is a frame and ends when its length is in.
    /// </summary>
    private const int QuietTime = 30;
    /// <summary>
    /// Starts a back-reference in Compress's output: the marker, the distance back and the length,
    /// one character each. The marker itself is written as the marker and a zero distance.
    /// </summary>
    private const char Marker = '\u0010';
    //Bytes received since DiscardBuffers.
    private int bytesReceived;

    //Open the port, dropping what an earlier session left unread; "usbreconnect" opens the one
    //used before again.
    public void Connect(string name) {
        if(name != "usbreconnect")
            this.portName = name;
        this.Close();
        this.port = new SerialPort(this.portName, 115200, Parity.None, 8, StopBits.One);
        this.port.Open();
        this.IsOpen = true;
        this.DiscardBuffers();
    }
    public void Disconnect() {
        this.Close();
    }
    public void Close() {
        this.IsOpen = false;
        if(this.port == null)
            return;
        try {
            this.port.Close();
        } catch(Exception) {
        }
        this.port = null;
    }
    public void SetDataReceivedHandler(SerialConnection.DataReceivedHandler handler) {
        this.dataReceived = handler;
    }
    //Called when the link fails.
    public void SetDisconnectHandler(EventHandler handler) {
        this.disconnectHandler = handler;
    }
    public string SendCommand(string text, bool waitForReply, int timeout) {
        return this.Send(text, waitForReply, timeout);
    }
    //Send text, one byte a character; without waiting the reply is left for later reads.
    public string Send(string text, bool waitForReply, int timeout) {
        byte[] data = new byte[text.Length];
        for(int i = 0; i < text.Length; i++)
            data[i] = (byte)text[i];
        return this.Send(data, waitForReply ? timeout : 0);
    }
    /// <summary>
    /// Sends the bytes and returns the reply, one character a byte, or null when none came within
    /// the timeout in milliseconds (-1: the configured one, 0: do not wait), or when the port is
    /// closed.
    /// </summary>
    public string Send(byte[] data, int timeout) {
        if(this.port == null)
            return null;
        if(timeout == -1)
            timeout = (int)Settings.Default.adv_TimeoutOtherCommands;
        try {
            Thread.Sleep((int)Settings.Default.adv_PauseAfterSend);
            this.port.Write(data, 0, data.Length);
            return timeout == 0 ? null : this.Receive(timeout);
        } catch(Exception ex) {
            AppState.LogException(this.portName, ex);
            bool wasOpen = this.IsOpen;
            this.Close();
            // Raised once, after the operation under way has ended on the closed port.
            SynchronizationContext context = SynchronizationContext.Current;
            if(wasOpen && this.disconnectHandler != null && context != null)
                context.Post(delegate { this.disconnectHandler(this, EventArgs.Empty); }, null);
            else if(wasOpen && this.disconnectHandler != null)
                this.disconnectHandler(this, EventArgs.Empty);
            return null;
        }
    }
    //Read one reply: a whole frame, or text up to a quiet time.
    private string Receive(int timeout) {
        DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
        DateTime lastByte = DateTime.Now;
        while(true) {
            int count = this.port.BytesToRead;
            if(count > 0) {
                byte[] buffer = new byte[count];
                count = this.port.Read(buffer, 0, count);
                for(int i = 0; i < count; i++)
                    this.readBuffer += (char)buffer[i];
                lastByte = DateTime.Now;
            }
            int length = this.readBuffer.Length;
            if(length >= 3 && this.readBuffer[0] == '\u007f') {
                int frameLength = this.readBuffer[1] + this.readBuffer[2] * 256 + 5;
                if(length >= frameLength)
                    return this.TakeReply(frameLength);
            } else if(length > 0 && DateTime.Now.Subtract(lastByte).TotalMilliseconds >= QuietTime) {
                return this.TakeReply(length);
            }
            if(DateTime.Now > deadline)
                return length > 0 ? this.TakeReply(length) : null;
            Thread.Sleep(2);
        }
    }
    //Keep the reply as a packet and hand it to the data-received handler.
    private string TakeReply(int length) {
        string reply = this.readBuffer.Substring(0, length);
        this.readBuffer = this.readBuffer.Substring(length);
        byte[] packet = new byte[length];
        for(int i = 0; i < length; i++)
            packet[i] = (byte)reply[i];
        this.packets.Add(packet);
        this.bytesReceived += length;
        this.lastMessage = reply;
        if(this.dataReceived != null)
            this.dataReceived(reply);
        return reply;
    }
    //Drop the packets and every byte received, including what arrives until the line is quiet.
    public void DiscardBuffers() {
        this.packets.Clear();
        this.bytesReceived = 0;
        this.readBuffer = string.Empty;
        if(this.port == null)
            return;
        do {
            while(this.port.BytesToRead > 0)
                this.port.Read(new byte[this.port.BytesToRead], 0, this.port.BytesToRead);
            Thread.Sleep(QuietTime);
        } while(this.port.BytesToRead > 0);
    }
    //The oldest packet, or null.
    public byte[] ReadPacket() {
        if(this.packets.Count == 0)
            return null;
        byte[] packet = this.packets[0];
        this.packets.RemoveAt(0);
        return packet;
    }
    public bool HasPacketsWaiting() {
        return this.packets.Count > 0;
    }
    public int GetBytesReceived() {
        return this.bytesReceived;
    }
    /// <summary>
    /// LZ77 over the command text: a run of 4 to 127 characters that stood up to 127 characters
    /// before becomes a back-reference. The output stays within characters 0-127 for ASCII text.
    /// </summary>
    public static string Compress(string text) {
        StringBuilder output = new StringBuilder();
        int position = 0;
        while(position < text.Length) {
            int bestLength = 0;
            int bestDistance = 0;
            for(int distance = 1; distance <= Math.Min(position, 127); distance++) {
                int length = 0;
                while(length < 127 && position + length < text.Length && text[position + length - distance] == text[position + length])
                    length++;
                if(length > bestLength) {
                    bestLength = length;
                    bestDistance = distance;
                }
            }
            if(bestLength >= 4) {
                output.Append(Marker).Append((char)bestDistance).Append((char)bestLength);
                position += bestLength;
                continue;
            }
            output.Append(text[position]);
            if(text[position] == Marker)
                output.Append('\0');
            position++;
        }
        return output.ToString();
    }
    //A reply made readable: line breaks kept, other control and high bytes shown as <XX>.
    public static string FormatResponse(string text) {
        StringBuilder output = new StringBuilder();
        foreach(char c in (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n')) {
            if(c == '\n' || (c >= ' ' && c < '\u007f'))
                output.Append(c);
            else
                output.Append('<').Append(((int)c).ToString("X2")).Append('>');
        }
        return output.ToString();
    }
}
