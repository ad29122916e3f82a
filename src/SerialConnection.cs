using System;
using System.Collections.Generic;
using System.IO.Ports;

public sealed partial class SerialConnection {
    /// <summary>
    /// Called when the link fails; SetDisconnectHandler assigns it.
    /// </summary>
    private EventHandler disconnectHandler;
    //Calback pointer to where to paste messages received.
    public delegate void DataReceivedHandler(string arg);
    /// <summary>
    /// Receives each incoming message as a string.
    /// </summary>
    private SerialConnection.DataReceivedHandler dataReceived;

    private SerialPort port;
    public bool IsOpen = false;
    private string portName = string.Empty;
    private string readBuffer = string.Empty;
    private string lastMessage = string.Empty;
    /// <summary>
    /// Received packets are stored as raw byte arrays, one per packet.
    /// </summary>
    private List<byte[]> packets = new List<byte[]>();

    public SerialConnection() {
    }
    //Destructor
    ~SerialConnection() {
        this.Close();
    }
}
