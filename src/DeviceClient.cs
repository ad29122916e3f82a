/*
 * Talks to a device over the static SerialConnection, wrapping each request as 0x7f, a two-byte
 * low-first length, 0x42, a body with a CRC-16, and 0x7e, and splitting the replies back into
 * frames. ListDirectory and DownloadEntry follow the same exchange: flush old input, send a framed
 * text command, copy bytes 8 and 9 of the reply into a short binary request, resend that request
 * until the replies repeat, send a closing request, then join everything waiting through
 * ReceiveFrames and SplitFrames. ListDirectory builds a BackupEntry tree from the frames and
 * recurses into subdirectories, while DownloadEntry joins the frame payloads into a local file.
 * The static Connection, Cancelled and Unrestricted fields are shared by every instance, and
 * Connection must be set before the transfer methods do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

public sealed class DeviceClient
{
  #region CONSTRUCTORS
  /// <summary>
  /// Resets the static Cancelled flag, so creating any client clears a cancellation that was set
  /// for all of them.
  /// </summary>
  public DeviceClient()
  {
    Cancelled = false;
  }
  #endregion

  #region EVENTS       
  public delegate void MessageHandler( string txt );

  /// <summary>
  /// Changed only through AddMessageHandler and RemoveMessageHandler; ListDirectory invokes it with
  /// a status string for each path it lists.
  /// </summary>
  private MessageHandler messageHandler;
  public void AddMessageHandler( MessageHandler value )
  {
    // Delegate.Combine builds a new delegate, and CompareExchange stores it only if the field
    // still holds the value that was read. If another thread changed the field in between, the
    // loop retries with the newer value, so a concurrent change is not lost.
    MessageHandler origHandler = messageHandler;
    MessageHandler prevHandler;
    do
    {
      prevHandler = origHandler;
      MessageHandler newHandler = (MessageHandler)Delegate.Combine( prevHandler, value );
      origHandler = System.Threading.Interlocked.CompareExchange<MessageHandler>( ref messageHandler, newHandler, prevHandler );
    }
    while ( origHandler != prevHandler );
  }

  public void RemoveMessageHandler( MessageHandler value )
  {
    // Same compare-and-swap loop as AddMessageHandler. Delegate.Remove returns the list unchanged
    // when the handler is absent, and returns null once the last handler is removed.
    MessageHandler origHandler = messageHandler;
    MessageHandler prevHandler;
    do
    {
      prevHandler = origHandler;
      MessageHandler newHandler = (MessageHandler)Delegate.Remove( prevHandler, value );
      origHandler = System.Threading.Interlocked.CompareExchange<MessageHandler>(
          ref messageHandler, newHandler, prevHandler );
    }
    while ( origHandler != prevHandler );
  }
  #endregion


  #region PROPERTIES
  public static SerialConnection Connection = null;
  /// <summary>
  /// Checked at the start of ListDirectory and DownloadEntry, and after each child directory in the
  /// recursive listing.
  /// </summary>
  public static bool Cancelled = false;
  /// <summary>
  /// When set, CheckPermission grants every access level except any not matched by its switch.
  /// </summary>
  internal static bool Unrestricted = false;
  public static ConnectionMode Mode = ConnectionMode.None;

  public static List<string> Exclusions = new List<string>();


  /// <summary>
  /// Each DownloadEntry call puts sleepChars[sleepCharIndex] into its command and then moves to the
  /// next entry, wrapping back to 0 after the sixth.
  /// </summary>
  private int sleepCharIndex = 0;

  private byte[] sleepChars = new byte[] { 31, 33, 36, 40, 43, 48 };
  #endregion

  #region METHODS

  /// <summary>
  /// Sends a fixed text request and returns the device's answer. A timeout of -1 is replaced by the
  /// advAckTimeout setting. Returns null when there is no connection.
  /// </summary>
  public string ReadReply( int timeout )
  {
    if ( Connection == null )
      return null;
    if ( timeout == -1 )
      timeout = (int)DrareNix.WaveBackup.Properties.Settings.Default.advAckTimeout;
    return Connection.Send( StringResources.GetString( 673678900 ), true, timeout );
  }

  /// <summary>
  /// Returns null when cancelled, when there is no connection, when a reserved path is skipped, or
  /// when every attempt fails. A retries value of -1 is replaced by a setting. Each failure
  /// recurses with retries - 1, so there are at most retries + 1 attempts, and the same count also
  /// sets how many extra times the first binary request is resent.
  /// </summary>
  public BackupEntry ListDirectory( string path, int depth, int retries, bool skipReserved )
  {
    if ( Cancelled )
      return null;
    if ( Connection == null )
      return null;
    if ( retries == -1 )
      retries = (int)DrareNix.WaveBackup.Properties.Settings.Default.sdv_PreAckFSlisting;
    Cancelled = false;

    // Trailing slashes are trimmed unless the path equals one fixed string or is at most two
    // characters long. The prefix test below drops only the first character of the path.
    if ( path != StringResources.GetString( 673677408 ) && path.Length > 2 )
      path = path.TrimEnd( '/' );
    if ( path.StartsWith( StringResources.GetString( 673677416 ) ) )
      path = path.Substring( 1 );
    // The comparison is made on the lower-cased path, and a match returns before anything is sent
    // to the device.
    if ( skipReserved && path.ToLower().StartsWith( StringResources.GetString( 673677463 ) ) )
      return null;

    AppState.WriteLog( StringResources.GetString( 673677425 ) + path + StringResources.GetString( 673677399 ) + depth
                       + StringResources.GetString( 673677407 ) + retries + StringResources.GetString( 673678494 ) );
    if ( messageHandler != null )
      messageHandler( StringResources.GetString( 673677344 ) + path );

    // Reading and then discarding pending input keeps leftover bytes from being taken as the reply
    // to the listing command.
    ReadReply( -1 );
    Connection.DiscardBuffers();

    // The path sits between two copies of the same resource string, after a 0x13 control
    // character. FrameText compresses the text and adds the CRC and framing.
    string command = StringResources.GetString( 673677327 ) + '\u0013' + StringResources.GetString( 673679097 ) + path + StringResources.GetString( 673679097 );
    string reply = Connection.Send( FrameText( command ), -1 );
    if ( reply == null || reply.Trim() == string.Empty )
    {
      AppState.WriteLog( StringResources.GetString( 673677343 ) );
      if ( retries > 0 )
        return ListDirectory( path, depth, retries - 1, skipReserved );
      return null;
    }

    // At least 10 bytes are needed because bytes 8 and 9 are copied into the next two requests.
    byte[] replyBytes = Encoding.ASCII.GetBytes( reply );
    if ( replyBytes.Length < 10 )
    {
      AppState.WriteLog( StringResources.GetString( 673677343 ) );
      if ( retries > 0 )
        return ListDirectory( path, depth, retries - 1, skipReserved );
      return null;
    }
    // Builds the request {10,0,4,0,b8,b9,0,0} from reply bytes 8 and 9. For example, reply bytes
    // 0x12 and 0x34 give {10,0,4,0,0x12,0x34,0,0}, which WrapFrame turns into 15 bytes.
    byte[] request = new byte[ 8 ];
    request[ 0 ] = 10;
    request[ 2 ] = 4;
    request[ 4 ] = replyBytes[ 8 ];
    request[ 5 ] = replyBytes[ 9 ];
    byte[] packet = WrapFrame( request );
    // The request is sent once with timeout 0, plus one more time for each retry.
    reply = Connection.Send( packet, 0 );
    if ( retries > 0 )
    {
      for ( int i = 0; i < retries; i++ )
        reply = Connection.Send( packet, 0 );
    }

    bool done = false;
    string lastReply = string.Empty;
    // Keeps resending with the default timeout until no reply arrives or a reply equals the
    // previous one.
    while ( !done )
    {
      reply = Connection.Send( packet, -1 );
      if ( reply == null || reply == lastReply )
        done = true;
      lastReply = reply;
    }

    // The closing request has the same layout with type 9 and the same two reply bytes.
    ReadReply( -1 );
    request = new byte[ 8 ];
    request[ 0 ] = 9;
    request[ 2 ] = 4;
    request[ 4 ] = replyBytes[ 8 ];
    request[ 5 ] = replyBytes[ 9 ];
    packet = WrapFrame( request );
    reply = Connection.Send( packet, 0 );

    // A null result means the joined input could not be split into frames, which counts as a
    // failed attempt.
    List<byte[]> frames = ReceiveFrames();
    if ( frames == null )
    {
      AppState.WriteLog( StringResources.GetString( 673677822 ) );
      if ( retries > 0 )
        return ListDirectory( path, depth, retries - 1, skipReserved );
      return null;
    }

    // The directory starts out complete with no children. Any subdirectory found in the frames
    // marks it incomplete.
    BackupEntry directory = new BackupEntry();
    directory.SetName( path );
    directory.SetIsComplete( true );
    directory.SetKind( EntryType.Directory );
    directory.SetChildren( new List<BackupEntry>() );
    AppState.Log( StringResources.GetString( 673677791 ) + frames.Count + StringResources.GetString( 673677737 ), LogSeverity.Info );

    foreach ( byte[] frame in frames )
    {
      // Frames shorter than 20 bytes are skipped without logging. Byte 12 is the entry type: 1 is
      // a file, 0 or 2 is a directory, and 3 or more is logged and skipped.
      if ( frame.Length >= 20 )
      {
        if ( frame[ 12 ] < 3 )
        {
          // The name runs from byte 48 up to the first zero byte or the end of the frame, one
          // character per byte.
          string name = string.Empty;
          int index = 48;
          while ( index < frame.Length && frame[ index ] != 0 )
          {
            name += ( (char)frame[ index ] ).ToString();
            index++;
          }

          // Two fixed names and the empty name are never added as children.
          if ( name != StringResources.GetString( 673678477 ) && name != StringResources.GetString( 673677703 ) && name != string.Empty )
          {
            BackupEntry entry = new BackupEntry();
            // Each field is a two-byte low-first value; for example, byte 24 = 0xE4 and byte 25 =
            // 0x07 give 7*256 + 228 = 2020. A month or day of 0 becomes 1 so DateTime accepts it.
            // Any other out-of-range value throws, and the catch below logs it and stores
            // DateTime.MinValue.
            int year = ( frame[ 25 ] * 256 ) + frame[ 24 ];
            int month = ( frame[ 29 ] * 256 ) + frame[ 28 ];
            int day = ( frame[ 33 ] * 256 ) + frame[ 32 ];
            int hour = ( frame[ 37 ] * 256 ) + frame[ 36 ];
            int minute = ( frame[ 41 ] * 256 ) + frame[ 40 ];
            int second = ( frame[ 45 ] * 256 ) + frame[ 44 ];
            if ( month == 0 )
              month = 1;
            if ( day == 0 )
              day = 1;
            try
            {
              entry.SetModifiedTime( new DateTime( year, month, day, hour, minute, second ) );
            }
            catch ( Exception ex )
            {
              AppState.Log( path + StringResources.GetString( 673677408 ) + name + StringResources.GetString( 673677399 )
                            + year + StringResources.GetString( 673677704 )
                            + month + StringResources.GetString( 673677704 )
                            + day + StringResources.GetString( 673677704 )
                            + hour + StringResources.GetString( 673677704 )
                            + minute + StringResources.GetString( 673677704 )
                            + second + StringResources.GetString( 673678494 ), ex );
              entry.SetModifiedTime( DateTime.MinValue );
            }
            entry.SetName( name );
            entry.SetPath( path );
            if ( frame[ 12 ] == 1 )
            {
              entry.SetKind( EntryType.File );
            }
            else if ( frame[ 12 ] == 0 || frame[ 12 ] == 2 )
            {
              entry.SetKind( EntryType.Directory );
              entry.SetIsComplete( false );
              // A directory entry starts incomplete and also marks the parent incomplete; the
              // recursive pass below may mark both complete again.
              directory.SetIsComplete( false );
            }
            // The size is a three-byte low-first value; for example, bytes 16..18 = 0x00, 0x10,
            // 0x01 give 65536 + 4096 = 69632.
            entry.SetSize( ( frame[ 18 ] * 256 * 256 ) + ( frame[ 17 ] * 256 ) + frame[ 16 ] );

            // Stores the whole raw frame as text, with each byte formatted by a resource format
            // string, padded to two characters and followed by a separator.
            string hex = string.Empty;
            for ( int i = 0; i < frame.Length; i++ )
              hex = hex + frame[ i ].ToString( StringResources.GetString( 673677714 ) ).PadLeft( 2, '0' ) + StringResources.GetString( 673677722 );
            entry.SetDescription( hex );

            // Only under two fixed paths, the entry name is looked up as a profile path and any
            // match is attached as the entry's tag.
            if ( path == StringResources.GetString( 673677666 ) || path == StringResources.GetString( 673677690 ) )
            {
              DeviceProfile profile = ProfileStore.FindProfile( entry.GetName() );
              if ( profile != null )
                entry.SetTag( profile );
            }
            directory.GetChildren().Add( entry );
          }
        }
        else
        {
          AppState.WriteLog( StringResources.GetString( 673677620 ) + frame[ 12 ] );
        }
      }
    }

    AppState.Log( StringResources.GetString( 673677568 ), LogSeverity.Info );
    // Recursion happens only while depth is above 0 and there are children. The parent is set
    // complete first, and any listed child that comes back incomplete resets it.
    if ( depth > 0 && directory.GetChildren() != null && directory.GetChildren().Count > 0 )
    {
      directory.SetIsComplete( true );
      AppState.Log( StringResources.GetString( 673677593 ), LogSeverity.Info );
      foreach ( BackupEntry child in directory.GetChildren() )
      {
        if ( child.GetKind() == EntryType.Directory )
        {
          // The child path is its parent path, a separator and its name, with depth reduced by one
          // and the same retry count.
          BackupEntry listing = ListDirectory( child.GetPath() + StringResources.GetString( 673677408 ) + child.GetName(), depth - 1, retries, skipReserved );
          if ( listing != null )
          {
            child.SetChildren( listing.GetChildren() );
            child.SetIsComplete( listing.GetIsComplete() );
            if ( !listing.GetIsComplete() )
              directory.SetIsComplete( false );
          }
        }
        // Cancellation stops the remaining siblings, but the partial tree is still sorted and
        // returned.
        if ( Cancelled )
          break;
      }
    }
    directory.GetChildren().Sort( new EntryComparer() );
    return directory;
  }

  /// <summary>
  /// The length field is the path length plus 3, sent as two characters, low byte first; for
  /// example, a 3-character path gives 6, sent as characters 6 and 0. The reply is ignored.
  /// </summary>
  public void DeleteRemote( string path )
  {
    if ( Connection == null )
      return;
    int length = path.Length + 3;
    string command = StringResources.GetString( 673678928 ) + IntToChars( length ) + StringResources.GetString( 673681148 ) + path + StringResources.GetString( 673681102 );
    Connection.Send( command, true, -1 );
  }

  public void DownloadFile( string remotePath, string localPath )
  {
    if ( Connection == null )
      return;
    // The body is compressed before the length is taken, so the length field counts the compressed
    // text.
    string body = StringResources.GetString( 673681107 ) + remotePath + StringResources.GetString( 673679097 );
    body = SerialConnection.Compress( body );
    string command = StringResources.GetString( 673678928 ) + IntToChars( body.Length ) + StringResources.GetString( 673681080 ) + body + StringResources.GetString( 673681024 );
    string reply = Connection.Send( command, true, -1 );
    // The answer to the command itself is discarded; the data comes from replies to this fixed
    // follow-up request.
    reply = Connection.Send( StringResources.GetString( 673681032 ), true, -1 );

    List<byte> data = new List<byte>();
    bool done = false;
    while ( !done )
    {
      // No answer in time: nothing is written.
      if ( reply == null )
        return;
      // One byte a character: the length and the data use all eight bits.
      byte[] bytes = Encoding.GetEncoding( 28591 ).GetBytes( reply );
      if ( bytes.Length < 17 )
        break;
      // Bytes 13 and 14 hold the chunk length, low byte first, and the data starts at byte 17. A
      // high byte of 4 or more (a chunk of at least 1024 bytes) asks for another chunk; a smaller
      // one ends the transfer. A reply shorter than 17 bytes also ends it, and whatever was
      // collected is written.
      byte lengthLow = bytes[ 13 ];
      byte lengthHigh = bytes[ 14 ];
      int remaining = ( lengthHigh * 256 ) + lengthLow;
      int index = 17;
      while ( remaining > 0 && index < bytes.Length )
      {
        data.Add( bytes[ index ] );
        remaining--;
        index++;
      }
      if ( lengthHigh < 4 )
        done = true;
      else
        reply = Connection.Send( StringResources.GetString( 673681032 ), true, -1 );
    }
    File.WriteAllBytes( localPath, data.ToArray() );
  }

  /// <summary>
  /// Returns true only after writing the file. A retries value of -1 is replaced by the
  /// adv_PreAckFileCopy setting. Unlike ListDirectory, a failure is not retried; retries only sets
  /// how many extra times the data request is resent.
  /// </summary>
  public bool DownloadEntry( BackupEntry entry, string localPath, CopyProgressForm progress, int retries )
  {
    if ( Cancelled )
      return false;
    if ( Connection == null )
      return false;
    if ( retries == -1 )
      retries = (int)DrareNix.WaveBackup.Properties.Settings.Default.adv_PreAckFileCopy;

    AppState.WriteLog( StringResources.GetString( 673681002 ) + entry.GetFullPath() + StringResources.GetString( 673680967 ) + localPath );
    ReadReply( -1 );
    Connection.DiscardBuffers();

    string command = StringResources.GetString( 673680970 ) + (char)sleepChars[ sleepCharIndex ] + StringResources.GetString( 673680987 ) + entry.GetFullPath() + StringResources.GetString( 673679097 );
    sleepCharIndex++;
    if ( sleepCharIndex == sleepChars.Length )
      sleepCharIndex = 0;

    string reply = Connection.Send( FrameText( command ), -1 );
    // DoEvents lets the form handle pending messages before the blocking read of the reply header.
    Application.DoEvents();
    byte[] header = Connection.ReadPacket();
    if ( header == null || header.Length < 10 )
    {
      AppState.WriteLog( StringResources.GetString( 673680955 ) );
      return false;
    }

    // Header bytes 8 and 9 go into both the data request and the closing request.
    byte[] handle = new byte[ 2 ];
    handle[ 0 ] = header[ 8 ];
    handle[ 1 ] = header[ 9 ];

    byte[] request = new byte[] { 2, 0, 8, 0, 0, 0, 0, 0, 108, 2, 0, 0 };
    request[ 4 ] = header[ 8 ];
    request[ 5 ] = header[ 9 ];
    byte[] packet = WrapFrame( request );
    reply = Connection.Send( packet, 0 );
    if ( retries > 0 )
    {
      for ( int i = 0; i < retries; i++ )
        reply = Connection.Send( packet, 0 );
    }

    bool done = false;
    string lastReply = string.Empty;
    // Ends when no reply arrives, or when a reply repeats and is at most 19 characters long; a
    // repeated longer reply keeps the loop going. Progress is updated each round from the
    // connection's byte count.
    while ( !done )
    {
      reply = Connection.Send( packet, -1 );
      if ( reply == null || ( reply == lastReply && reply.Length <= 19 ) )
        done = true;
      lastReply = reply;
      if ( progress != null )
        progress.SetFileProgress( Connection.GetBytesReceived() );
    }

    ReadReply( -1 );
    // The closing request is {1,0,8,0,h0,h1,0,0}, built from the two saved header bytes.
    request = new byte[ 8 ];
    request[ 0 ] = 1;
    request[ 2 ] = 8;
    request[ 4 ] = handle[ 0 ];
    request[ 5 ] = handle[ 1 ];
    packet = WrapFrame( request );
    if ( progress != null )
      progress.SetFileProgress( Connection.GetBytesReceived() );
    reply = Connection.Send( packet, -1 );
    if ( progress != null )
    {
      progress.SetFileProgress( Connection.GetBytesReceived() );
      progress.Refresh();
      Application.DoEvents();
    }

    List<byte[]> frames = ReceiveFrames();
    // A split failure returns false without writing to the log.
    if ( frames == null )
      return false;
    List<byte> data = new List<byte>();
    // One frame that fails the CRC check fails the whole download. Otherwise the payloads are
    // joined in the order they arrived.
    foreach ( byte[] frame in frames )
    {
      if ( !IsValidFrame( frame ) )
      {
        AppState.WriteLog( StringResources.GetString( 673680922 ) );
        return false;
      }
      byte[] payload = ExtractPayload( frame );
      if ( payload != null )
        data.AddRange( payload );
    }

    // An expected size of 0 lets an empty result still produce an empty file.
    if ( data.Count > 0 || entry.GetSize() == 0L )
    {
      string folder = string.Empty;
      // Each prefix of the target folder is built by adding one backslash-separated part and a
      // separator at a time, and any prefix that is missing is created.
      string[] parts = Path.GetDirectoryName( localPath ).Split( '\\' );
      foreach ( string part in parts )
      {
        folder = folder + part + StringResources.GetString( 673681352 );
        if ( !Directory.Exists( folder ) )
          Directory.CreateDirectory( folder );
      }
      File.WriteAllBytes( localPath, data.ToArray() );
      return true;
    }
    AppState.WriteLog( StringResources.GetString( 673681360 ) );
    return false;
  }

  /// <summary>
  /// Sends a header command whose length field is the remote path length plus 7, then the file in
  /// chunks of up to 1492 bytes. Each chunk is framed as 0x7f, a two-byte length, 48, 2, 0, the
  /// data and 0x7e, with no CRC. A 3000-byte file goes as 1492, 1492 and 16 bytes, and the length
  /// fields are 1494, 1494 and 18. An empty file sends only the header. Replies are not checked, so
  /// the method returns true whenever there is a connection.
  /// </summary>
  public bool UploadFile( string localFile, string remoteFolder, CopyProgressForm progress )
  {
    if ( Connection == null )
      return false;
    string remotePath = remoteFolder + StringResources.GetString( 673677408 ) + Path.GetFileName( localFile );
    int length = remotePath.Length + 7;
    string command = StringResources.GetString( 673678928 ) + IntToChars( length ) + StringResources.GetString( 673681332 ) + remotePath + StringResources.GetString( 673681102 );
    Connection.Send( command, true, -1 );

    byte[] content = File.ReadAllBytes( localFile );
    List<byte> chunk = new List<byte>();
    int position = 0;
    while ( position < content.Length )
    {
      chunk.Add( content[ position ] );
      position++;
      if ( chunk.Count == 1492 || position == content.Length )
      {
        int chunkLength = chunk.Count;
        // Three inserts at index 0 leave the bytes in the order 48, 2, 0 ahead of the data. The
        // length then goes in front of them and counts the data plus 2.
        chunk.Insert( 0, 0 );
        chunk.Insert( 0, 2 );
        chunk.Insert( 0, 48 );
        chunk.InsertRange( 0, IntToBytes( chunkLength + 2 ) );
        // STX
        chunk.Insert( 0, 0x7f );
        // ETX
        chunk.Add( 0x7e );
        Connection.Send( chunk.ToArray(), -1 );
        if ( progress != null )
          progress.SetFileProgress( position );
        chunk.Clear();
      }
    }
    if ( chunk.Count > 0 )
      MessageBox.Show( StringResources.GetString( 673681297 ), Application.ProductName );
    return true;
  }

  /// <summary>
  /// The length field counts the payload plus its two CRC bytes, not the markers or 0x42. For
  /// example, an 8-byte request becomes 10 counted bytes and a 15-byte frame.
  /// </summary>
  public byte[] WrapFrame( byte[] payload )
  {
    List<byte> packet = new List<byte>();

    byte[] cmd = AppendChecksumBytes( payload );

    // STX
    packet.Add( 0x7f );
    // Message length
    packet.AddRange( IntToBytes( cmd.Length ) );
    // Message
    packet.Add( 0x42 );
    packet.AddRange( cmd );
    // ETX
    packet.Add( 0x7e );

    return packet.ToArray();
  }

  public byte[] FrameText( string text )
  {
    // The text is compressed before the ASCII encoding and the CRC, so the length field covers the
    // compressed form.
    text = SerialConnection.Compress( text );
    List<byte> packet = new List<byte>();

    byte[] cmd = AppendChecksum( text );

    // STX
    packet.Add( 0x7f );
    // Message length
    packet.AddRange( IntToBytes( cmd.Length ) );
    // Message
    packet.Add( 0x42 );
    packet.AddRange( cmd );
    // ETX
    packet.Add( 0x7e );

    return packet.ToArray();
  }

  /// <summary>
  /// Computes a CRC-16 with polynomial 0x8005 and appends the two result bytes in reverse of the
  /// order ComputeChecksumBytes returns them. IsValidFrame reads them back in the same reversed
  /// order.
  /// </summary>
  public byte[] AppendChecksum( string message )
  {
    Crc16Calculator crc = new Crc16Calculator( ChannelId.All, 0x8005 );
    byte[] bytes = Encoding.ASCII.GetBytes( message );
    byte[] crclsb = crc.ComputeChecksumBytes( bytes );
    List<byte> values = new List<byte>();
    values.AddRange( bytes );
    values.Add( crclsb[1] );
    values.Add( crclsb[0] );
    return values.ToArray();
  }

  public byte[] AppendChecksumBytes( byte[] bytes )
  {
    Crc16Calculator crc = new Crc16Calculator( ChannelId.All, 0x8005 );
    byte[] crclsb = crc.ComputeChecksumBytes( bytes );
    List<byte> values = new List<byte>();
    values.AddRange( bytes );
    values.Add( crclsb[1] );
    values.Add( crclsb[0] );
    return values.ToArray();
  }

  /// <summary>
  /// Encodes the text as ASCII and applies the same frame and CRC check as IsValidFrame.
  /// </summary>
  public bool IsValidText( string message )
  {
    byte[] bytes = Encoding.ASCII.GetBytes( message );
    return IsValidFrame( bytes );
  }

  #region CRC
  /// <summary>
  /// This is used to check the CRC of a received packet.  This method assumes that the 
  /// 0x7f (first byte) and 0x7e (last byte) bytes are included.
  /// 
  /// A packet of 6 bytes carries no contents and needs no CRC.
  /// 
  /// expecting the 4 byte. |Start|Length|0x42|....|Length|
  /// </summary>
  /// <param name="bytes"></param>
  /// <returns></returns>
  public bool IsValidFrame( byte[] bytes )
  {
    if ( bytes.Length < 6 )
      return false;
    if ( bytes[ 0 ] != 0x7f || bytes[ bytes.Length - 1 ] != 0x7e )
      return false;
    if ( bytes.Length == 6 )
      return true;


    byte[] crc;
    List<byte> bytesList;

    // AppendChecksum wrote the checksum bytes reversed, so reading them back from the end gives
    // the order ComputeChecksumBytes produces. The length field itself is never compared with the
    // real size.
    crc = new byte[ 2 ];
    crc[ 0 ] = bytes[ bytes.Length - 2 ];
    crc[ 1 ] = bytes[ bytes.Length - 3 ];

    //check the CRC
    bytesList = new List<byte>( bytes );
    bytesList.RemoveAt( 0 );    //no more header 0x7f                    
    bytesList.RemoveAt( 0 );   //no more length
    bytesList.RemoveAt( 0 );   //no more length
    bytesList.RemoveAt( 0 );   //no more message type 0x42
    bytesList.RemoveAt( bytesList.Count - 1 );   //no more tailer 0x7e
    bytesList.RemoveAt( bytesList.Count -1 );   //no more checksum
    bytesList.RemoveAt( bytesList.Count -1 );   //no more chescksum

    Crc16Calculator crcGenerator = new Crc16Calculator( ChannelId.All, 0x8005 );
    
    byte[] checksum = crcGenerator.ComputeChecksumBytes( bytesList.ToArray() );
    if ( checksum[ 0 ] != crc[ 0 ] || checksum[ 1 ] != crc[1] )
      return false;
    
    return true;
  }
  #endregion

  /// <summary>
  /// Returns the payload bytes starting after the first 16 bytes.
  /// </summary>
  /// <param name="packet"></param>
  /// <returns></returns>
  public byte[] ExtractPayload( byte[] packet )
  {
    // Frames under 20 bytes give null. The data starts at byte 16. Its count comes from bytes 12
    // and 13, low byte first, except that a frame under 256 bytes uses its length minus 19; for
    // example, a 100-byte frame yields bytes 16..96. Copying always stops at the end of the frame.
    if ( packet.Length < 20 )
      return null;
    int i = ( packet[ 13 ] * 256 ) + packet[ 12 ];
    if ( packet.Length < 256 )
      i = packet.Length - 19;
    List<byte> payload = new List<byte>();
    for ( int x = 0; x < i; x++ )
    {
      if( ( x + 16 ) < packet.Length )
        payload.Add( packet[ 16+x ] );
    }
    return payload.ToArray();
  }

  /// <summary>
  /// Drains every waiting packet and joins them into one buffer, so frame boundaries are found in
  /// the joined stream rather than per read. With nothing waiting, the buffer is empty and
  /// SplitFrames returns an empty list, not null.
  /// </summary>
  public List<byte[]> ReceiveFrames()
  {
    int totalPacketSize = 0;

    List<byte[]> received = new List<byte[]>();
    byte[] packet;
    while ( Connection.HasPacketsWaiting() )
    {
      packet = Connection.ReadPacket();
      if ( packet != null )
      {
        received.Add( packet );
        totalPacketSize += packet.Length;
      }
    }
    int destIndex = 0;

    byte[] buffer = new byte[ totalPacketSize ];
    foreach ( byte[] p in received )
    {
      if ( p != null )
      {
        p.CopyTo( buffer, destIndex );
        destIndex += p.Length;
      }
    }
    return SplitFrames( buffer );
  }

  /// <summary>
  /// Splits the bytes into multiple arrays.  One for each packet (7F..7E).  Sometimes
  /// multiple replies could be sent.
  /// </summary>
  /// <param name="bytes"></param>
  /// <returns></returns>
  public List<byte[]> SplitFrames( byte[] bytes ) 
  {
    // Reads the length k from bytes i+1 and i+2 and expects 0x7E at i+k+4, giving a (k+5)-byte
    // frame; for example, 7f 03 00 42 d c1 c2 7e is one 8-byte frame. Fewer than 5 bytes left, or
    // no 0x7E at that spot, makes the whole result null.
    Int32 i = 0, k;
    List<byte[]> payload = new List<byte[]>();

    while ( i < bytes.Length )
    {
      if ( bytes.Length - i < 5 )
        return null;
      k = ( bytes[ i + 2 ] * 256 ) + bytes[ i + 1 ];
      // When the length field is larger than the whole buffer, the entire buffer is returned as
      // one item.
      if ( k > bytes.Length )
      {
        //leave it alone
        payload.Add( bytes );
        break;
      }
      // A frame that would run past the end is shortened so it ends on the last byte of the
      // buffer.
      if ( ( i + k + 4 ) >= bytes.Length )
        k = bytes.Length - i - 5;
      if ( bytes[ i + k + 4 ] == 0x7E )
      {
        byte[] packet = new byte[ k+5 ];
        Array.Copy( bytes, i, packet, 0, k+5 );
        payload.Add( packet );
        i += k + 5;
      }
      else
      {
        //we had an error
        return null;
      }
    }
    return payload;
  }

  /// <summary>
  /// Encodes a value as two characters, low byte first; for example, 300 gives characters 44 and 1,
  /// and 6 gives characters 6 and 0.
  /// </summary>
  public string IntToChars( int i )
  {
    if ( i < 256 )
    {
      char x = (char)i;
      return x.ToString() + (char)0;
    }
    else
    {
      int higher = i / 256;
      int lower = i - ( higher * 256 );
      char x = (char)lower;
      char y = (char)higher;
      return x.ToString() + y.ToString();
    }
  }

  /// <summary>
  /// Same two-byte low-first layout as IntToChars, returned as bytes for the framing methods.
  /// </summary>
  public byte[] IntToBytes( int i )
  {
    if ( i < 256 )
    {
      byte[] bytes = new byte[ 2 ];
      bytes[ 0 ] = (byte)i;
      return bytes;
    }
    else
    {
      int higher = i / 256;
      int lower = i - ( higher * 256 );
      byte[] bytes = new byte[ 2 ];
      bytes[ 0 ] = (byte)lower;
      bytes[ 1 ] = (byte)higher;
      return bytes;
    }
  }
  #endregion


  #region INTERNAL METHODS
  /// <summary>
  /// Admin is allowed only when Unrestricted is set, and Open is always allowed. Read, Write and
  /// Delete are allowed when Unrestricted is set or, in advanced mode, for Leader entries and for
  /// paths whose lower-cased text contains a fixed string. Every other case returns false.
  /// </summary>
  internal bool CheckPermission( AccessLevel level, BackupEntry entry, string dirName )
  {
    switch ( level )
    {
      case AccessLevel.Admin:
        return ( Unrestricted );
      case AccessLevel.Open:
        return ( true );
      case AccessLevel.Read:
      case AccessLevel.Write:
        if ( Unrestricted )
          return true;
        if ( DrareNix.WaveBackup.Properties.Settings.Default.AdvancedModeActive )
        {
          if ( entry.GetEntryType() == MediaKind.Leader )
            return true;
          if ( AppState.ContainsText( entry.GetFullPath().ToLower(), StringResources.GetString( 673681253 ) ) )
            return true;
        }
        break;
      case AccessLevel.Delete:
        if ( Unrestricted )
          return true;
        if ( DrareNix.WaveBackup.Properties.Settings.Default.AdvancedModeActive )
        {
          if ( entry.GetEntryType() == MediaKind.Leader )
            return true;
          if ( AppState.ContainsText( entry.GetFullPath().ToLower(), StringResources.GetString( 673681253 ) ) )
            return true;
        }
        break;
    }
    return false;
  }

  #endregion
}
