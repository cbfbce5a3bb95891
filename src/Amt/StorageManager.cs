/*
 * Exposes the firmware's third-party data storage service (the WS-MAN class
 * AMT_ThirdPartyDataStorageService) as a PowerShell drive container whose child items are storage
 * sessions. NewItem builds a separate StorageManager for each session, registers an application
 * with it, and wraps it in a Session that keeps that application's block list and a cache of
 * application names. Get-Content and Set-Content go through BlockReader and BlockWriter. These
 * find a block by handle or by name under a vendor and application path, lock it, move its data as
 * base64 in 4096-byte chunks, and unlock it. Each private WS-MAN wrapper sends the SessionHandle
 * that RegisterApplication stored, so registration must come before any block call. The lock retry
 * threshold is static and shared by every manager.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using System.Management.Automation;
using System.Management.Automation.Provider;

using Microsoft.PowerShell.Commands;

using IMR = Intel.Management.Wsman.IManagedReference;
using IMI = Intel.Management.Wsman.IManagedInstance;
using IWI = Intel.Management.Wsman.IWsmanItem;


namespace Intel.Management.PSModule.Amt
{
    /// <summary>
    /// One instance backs the 3PDStorage container itself and never registers an application.
    /// NewItem creates another instance for each session, with its own service reference,
    /// SessionHandle, AppHandle and Apps cache.
    /// </summary>
    class StorageManager : DriveContainer
    {
        /// <summary>
        /// Static, so setting RetryThreshold through any manager changes lock retries for every
        /// session. A value of 0 turns off LockBlock and UnlockBlock calls entirely.
        /// </summary>
        private static uint _retryThreshold = 5;
        /// <summary>
        /// Reported as the container's Properties, and each name matches a public property below.
        /// Reading Mtu, WriteEraseLimit or either timeout makes a fresh firmware call every time.
        /// </summary>
        private static string[] _propNames = 
        {
            "Mtu",
            "WriteEraseLimit",
            "RegistrationTimeout",
            "LockTimeout",
            "RetryThreshold"
        };

        #region Helper classes

        /// <summary>
        /// Handle, vendor and name of one registered application. GetApplicationAttributes stores
        /// these in Apps, and FindStorageApplication and GetCurrentStorageApplication search them
        /// there.
        /// </summary>
        class Application
        {
            private uint _handle;
            private string _vendor;
            private string _name;
            public Application(uint handle, string vendor, string name)
            {
                _handle = handle;
                _vendor = vendor;
                _name = name;
            }
            public uint Handle
            {
                get
                {
                    return _handle;
                }                
            }
            public string Name
            {
                get
                {
                    return _name;
                }
            }
            public string VendorName
            {
                get
                {
                    return _vendor;
                }
            }
        }

        /// <summary>
        /// Dynamic parameters for creating a session. StoragePath is split by GetStorageParameters
        /// into enterprise, vendor and application.
        /// </summary>
        class SessionDynamicParameters
        {
            private string _storagePath;
            private Guid _uuid;

            public SessionDynamicParameters()
            {
                _uuid = Guid.Empty;
            }

            [Parameter(
                Mandatory = true,
                Position = 0,
                HelpMessage = "The StoragePath in 'Enterprise:\\Vendor\\Application' format")]
            public string StoragePath
            {
                get
                {
                    return _storagePath;
                }
                set
                {
                    _storagePath = value;
                }
            }


            [Parameter(
                Mandatory = false,
                Position = 3,
                HelpMessage = "UUID of the comupter accessing storage")]
            public Guid UUID
            {
                get
                {
                    return _uuid;
                }
                set
                {
                    _uuid = value;
                }
            }

        }

        /// <summary>
        /// Get-Content parameters. Left unset, BlockHandle is uint.MaxValue, so the reader looks
        /// the block up by BlockName. An empty StoragePath makes the reader use the session's own
        /// vendor and application.
        /// </summary>
        class GetContentDynamicParameters
        {
            private FileSystemCmdletProviderEncoding _encoding;
            private uint _blockHandle;
            private string _blockName;
            private string _storagePath;
            private string _delimiter;

            public GetContentDynamicParameters()
            {
                // String decodes the same way as Unicode in EncodeContent: UTF-16 little-endian up
                // to a two-byte zero terminator.
                _encoding = FileSystemCmdletProviderEncoding.String;
                _blockHandle = uint.MaxValue;
                _blockName = String.Empty;
                // SplitLines splits on each character of this string separately, not on the whole
                // sequence.
                _delimiter = Environment.NewLine;
                _storagePath = string.Empty;
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The handle to a storage Block"
            )]
            public uint BlockHandle
            {
                get
                {
                    return _blockHandle;
                }
                set
                {
                    _blockHandle = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The name of a storage block"
            )]
            public string BlockName
            {
                get
                {
                    return _blockName;
                }
                set
                {
                    _blockName = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The application block to read from")]
            public string Delimiter
            {
                get
                {
                    return _delimiter;
                }
                set
                {
                    _delimiter = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The vendor block to read from")]
            public string StoragePath
            {
                get
                {
                    return _storagePath;
                }
                set
                {
                    _storagePath = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "Encoding type of the content")]
            public FileSystemCmdletProviderEncoding Encoding
            {
                get { return _encoding; }
                set { _encoding = value; }
            }
        }

        /// <summary>
        /// Set-Content parameters. BlockHandle uses the same uint.MaxValue sentinel as the reader,
        /// and AllocationSize only matters when a new block has to be allocated.
        /// </summary>
        class SetContentDynamicParameters
        {
            private FileSystemCmdletProviderEncoding _encoding;
            private uint _blockHandle;
            private string _delimiter;
            private string _blockName;
            private string _storagePath;
            private uint _allocationSize;

            public SetContentDynamicParameters()
            {
                // Unknown lets BlockWriter choose. It switches to String when any item is text and
                // otherwise writes every item as a raw byte.
                _encoding = FileSystemCmdletProviderEncoding.Unknown;
                _allocationSize = 0;
                _blockHandle = uint.MaxValue;
                _blockName = String.Empty;
                _delimiter = Environment.NewLine;
                _storagePath = string.Empty;
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The handle to a pre existing Block"
            )]
            public uint BlockHandle
            {
                get
                {
                    return _blockHandle;
                }
                set
                {
                    _blockHandle = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The name of the block"
            )]
            public string BlockName
            {
                get
                {
                    return _blockName;
                }
                set
                {
                    _blockName = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The vendor to read from")]
            public string StoragePath
            {
                get
                {
                    return _storagePath;
                }
                set
                {
                    _storagePath = value;
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "Encoding type of the content")]
            public FileSystemCmdletProviderEncoding Encoding
            {
                get { return _encoding; }
                set { _encoding = value; }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The Allocation size of a new partition block")]
            public uint AllocationSize
            {
                get
                {
                    return _allocationSize;
                }
                set
                {
                    // Rounded up to a multiple of 4096 on assignment. For example, 100 becomes
                    // 4096, 4096 stays 4096 and 4097 becomes 8192.
                    _allocationSize = StorageManager.GetAllocationSize(value);
                }
            }
            [Parameter(
                Mandatory = false,
                HelpMessage = "The application block to read from"
            )]
            public string Delimiter
            {
                get { return _delimiter; }
                set { _delimiter = value; }
            }
        }

        /// <summary>
        /// Local record of one firmware block, built either from GetBlockAttributes when loading or
        /// from the request when allocating. Owner is the handle of the owning application.
        /// </summary>
        class StorageBlock
        {
            private StorageManager _stgManager;
            private uint _handle;
            private uint _size;
            private uint _owner;
            private bool _hidden;
            private string _blockName;

            public StorageBlock(StorageManager stgManager, uint handle, uint size, bool hidden, string blockName, uint owner)
            {
                _stgManager = stgManager;
                _handle = handle;
                _size = size;
                _hidden = hidden;
                _blockName = blockName;
                _owner = owner;
            }

            public void Remove()
            {
                // The local list is only updated when the firmware reports "0". The ReturnValue
                // is compared by its text.
                if (_stgManager.DeallocateBlock(this.Handle).GetProperty("ReturnValue").ToString().Equals("0"))
                {
                    // Keeps Session.Blocks in step with the firmware, so later name and handle
                    // lookups no longer find the freed block.
                    _stgManager.SessionItem.DeAllocateBlock(this);
                }
            }
            public uint Handle
            {
                get
                {
                    return _handle;
                }
            }
            public string BlockName
            {
                get
                {
                    return _blockName;
                }
            }
            public uint BlockSize
            {
                get
                {
                    return _size;
                }
            }
            public uint Owner
            {
                get
                {
                    return _owner;
                }
            }
            /// <summary>
            /// Built from the block's owner, vendor then application as in Session.StoragePath, so
            /// that it can be given back as -StoragePath.
            /// </summary>
            public string StoragePath
            {
                get
                {
                    string applicationName;
                    string vendorName;

                    StringBuilder sb = new StringBuilder();
                    // If the owner is not in Apps yet, this makes one GetApplicationAttributes
                    // call and caches the result.
                    _stgManager.GetApplicationAttributes(_owner, out vendorName, out applicationName);
                    // The leading "." sits in the enterprise position. GetStorageParameters
                    // therefore reads vendor and application from the second and third parts, and
                    // BlockReader and BlockWriter ignore the enterprise part.
                    sb.Append(".\\");
                    sb.Append(StorageManager.EncodeName(vendorName));
                    sb.Append("\\");
                    sb.Append(StorageManager.EncodeName(applicationName));
                    return sb.ToString();
                }
            }
			/// <summary>
			/// An unnamed block shows as its handle. For example, block 5 with no name prints "5".
			/// </summary>
			public override string ToString()
			{
                if (String.IsNullOrEmpty(_blockName))
                {
				    return _handle.ToString();
                }
                return _blockName;
			}
        }

        /// <summary>
        /// Loads the whole block into memory on the first Read call, then gives back one line or
        /// one byte on each call until the data runs out.
        /// </summary>
        class BlockReader : IContentReader
        {
            private StorageManager _stgManager;
            private System.IO.MemoryStream _stream;
            private GetContentDynamicParameters _params;
            private string[] _stringLines;
            private int _lineIndex;

            private string _vendorBlock;
            private string _applicationBlock;
            /// <summary>
            /// The enterprise part of the path is parsed but not used here. Only vendor and
            /// application take part in block lookups.
            /// </summary>
            public BlockReader(StorageManager stgManager, GetContentDynamicParameters dynamicParams)
            {
                _stgManager = stgManager;
                _params = dynamicParams;

                String enterprise;
                stgManager.GetStorageParameters(_params.StoragePath, out _vendorBlock, out _applicationBlock, out enterprise);

                // Works only after Session construction has filled Apps. LoadSharedBlocks caches
                // every registered application, the current one included.
                Application currentApp = _stgManager.SessionItem.GetCurrentStorageApplication();

                if (_vendorBlock.Equals(String.Empty))
                {
                    _vendorBlock = currentApp.VendorName;
                }
                if (_applicationBlock.Equals(String.Empty))
                {
                    _applicationBlock = currentApp.Name;
                }
            }
            /// <summary>
            /// Returns the byte count before the first zero UTF-16 unit, two zero bytes at an even
            /// offset. For example, bytes 41 00 00 01 00 00 give 4. With no zero unit present, the
            /// whole stream length is returned.
            /// </summary>
            private int GetWideNullTerminatorLength()
            {
                int len;
                byte[] data = _stream.GetBuffer();

                // With an odd length the last byte is left out of the count. For example, five
                // non-zero bytes give 4.
                for (len = 0; len + 1 < _stream.Length; len += 2)
                {
                    if (data[len] == 0 && data[len + 1] == 0)    // 2 terminating nulls for unicode
                    {
                        break;
                    }
                }
                return len;
            }
            /// <summary>
            /// Counts the bytes before the first zero byte. nullTermLen reaches 1 on that byte, so
            /// the loop breaks there. For example, bytes 41 42 00 43 give 2, and with no zero byte
            /// the result is the stream length.
            /// </summary>
            private int GetNullTerminatorLength()
            {
                int len;
                int nullTermLen = 0;
                byte[] data = _stream.GetBuffer();

                for (len = 0; len < _stream.Length; len++)
                {
                    if (data[len] == 0)
                    {
                        nullTermLen++;
                    }
                    else
                    {
                        nullTermLen = 0;
                    }

                    if (nullTermLen > 0)    // 1 terminating nulls for utf8, ascii, utf7 
                    {
                        break;
                    }

                }
                return len;
            }
            /// <summary>
            /// lines is the read count passed to Read. Any positive value stores all the lines at
            /// once, and Read then hands them out one per call.
            /// </summary>
            private void SplitLines(long lines, string data, IList content)
            {
                if (lines > 0)
                {
                    // With the default delimiter CR LF, splitting happens on CR and on LF
                    // separately, and RemoveEmptyEntries drops the empty pieces between them. This
                    // also drops blank lines, so "a\r\n\r\nb" gives ["a","b"].
                    _stringLines = data.Split(_params.Delimiter.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    // With a read count of zero or less, the whole decoded text goes out as one
                    // item, and _stringLines stays null.
                    content.Add(new PSObject(data));
                }
            }
            /// <summary>
            /// Decodes only the bytes before the terminator for the chosen text encoding. Byte and
            /// any other value fall through to default, which leaves _stringLines null so that Read
            /// returns raw bytes.
            /// </summary>
            private void EncodeContent(long lines, IList content)
            {
                byte[] data = null;
                int len = 0;
                switch (_params.Encoding)
                {
                    case FileSystemCmdletProviderEncoding.Ascii:
                        data = new byte[GetNullTerminatorLength()];
                        // The stream has been rewound, so this fills data from the start of the
                        // block. When the terminator is the first byte, len is 0 and nothing is
                        // added.
                        len = _stream.Read(data, 0, data.Length);
                        if (len > 0)
                        {
                            string strData = System.Text.Encoding.ASCII.GetString(data, 0, len);
                            SplitLines(lines, strData, content);
                        }
                        break;
                    case FileSystemCmdletProviderEncoding.UTF7:
                        data = new byte[GetNullTerminatorLength()];
                        len = _stream.Read(data, 0, data.Length);
                        if (len > 0)
                        {
                            string strData = System.Text.Encoding.UTF7.GetString(data, 0, len);
                            SplitLines(lines, strData, content);
                        }
                        break;
                    case FileSystemCmdletProviderEncoding.BigEndianUnicode:
                        data = new byte[GetWideNullTerminatorLength()];
                        len = _stream.Read(data, 0, data.Length);
                        if (len > 0)
                        {
                            string strData = System.Text.Encoding.BigEndianUnicode.GetString(data, 0, len);
                            SplitLines(lines, strData, content);
                        }
                        break;
                    case FileSystemCmdletProviderEncoding.String:
                    // String and Unicode share the little-endian UTF-16 path, matching how
                    // BlockWriter writes both.
                    case FileSystemCmdletProviderEncoding.Unicode:
                        data = new byte[GetWideNullTerminatorLength()];
                        len = _stream.Read(data, 0, data.Length);
                        if (len > 0)
                        {
                            string strData = System.Text.Encoding.Unicode.GetString(data, 0, len);
                            SplitLines(lines, strData, content);
                        }
                        break;
                    case FileSystemCmdletProviderEncoding.UTF8:
                        data = new byte[GetNullTerminatorLength()];
                        len = _stream.Read(data, 0, data.Length);
                        if (len > 0)
                        {
                            string strData = System.Text.Encoding.UTF8.GetString(data, 0, len);
                            SplitLines(lines, strData, content);
                        }
                        break;
                    default:
                        break;
                }
            }
            public void Dispose()
            {
            }
            public void Close()
            {
                if (_stream != null)
                {
                    _stream.Close();
                }
                _stream = null;
            }
            /// <summary>
            /// Offsets are ignored, so reads always begin at byte 0 of the block.
            /// </summary>
            public void Seek(long offset, System.IO.SeekOrigin origin)
            {
            }
            /// <summary>
            /// Get-Content calls this repeatedly. The block is fetched only on the first call, and
            /// an empty list tells the caller that the content has ended.
            /// </summary>
            public IList Read(long size)
            {


                IList content = new ArrayList();

                // Client is requesting content
                if (_stream == null)
                {
                    _stream = new System.IO.MemoryStream();

                    // uint.MaxValue means no handle was given, so the block is found by name
                    // instead.
                    uint handle = _params.BlockHandle;

                    // Overwritten in both branches below, so this value is never used for the
                    // loop.
                    uint blockSize = 4096;
                    // Find the block by name if reader handle not specified
                    if (handle == uint.MaxValue)
                    {
                        // FindBlock returns null when no block matches, which is reported as
                        // not found, the same as the handle lookup does.
                        StorageManager.StorageBlock block = _stgManager.SessionItem.FindBlock(_params.BlockName, _applicationBlock, _vendorBlock);
                        if (block == null)
                        {
                            throw new StorageOperationException(Intel.Management.PSModule.Properties.Resources.BLOCK_NOT_FOUND);
                        }
                        handle = block.Handle;
                        blockSize = block.BlockSize;
                    }
                    else
                    {
                        // FindBlock(uint) throws BLOCK_NOT_FOUND when the handle is not in this
                        // session's list, which includes blocks shared by other applications.
                        blockSize = _stgManager.SessionItem.FindBlock(handle).BlockSize;
                    }

                    // The lock is held for the whole multi-chunk read, and the finally block
                    // releases it even when a read or base64 decode throws.
                    _stgManager.LockBlock(handle);
                    try
                    {
                        // Read storage bytes in to an open stream
                        uint pos = 0;
                        bool loop = true;
                        while (loop)
                        {
                            // Asks for 4096 bytes at pos. For an 8192-byte block it reads at
                            // offsets 0 and 4096, and pos then reaches 8192 and ends the loop.
                            IMI readInstance = _stgManager.ReadBlock(handle, pos, 4096);
                            byte[] data = new byte[0];

                            string strData = readInstance.GetProperty("Data").ToString();
                            if (!strData.Equals(String.Empty))
                            {
                                // The firmware returns block data as base64 text, and an empty
                                // string counts as zero bytes.
                                data = Convert.FromBase64String(strData);
                            }

                            _stream.Write(data, 0, data.Length);
                            pos += (uint)data.Length;
                            if (pos >= blockSize)
                            {
                                loop = false;
                            }
                        }
                    }
                    finally
                    {
                        _stgManager.UnlockBlock(handle);
                    }
                    // Writing left the position at the end, and EncodeContent reads through
                    // _stream.Read, so the stream is rewound first.
                    _stream.Seek(0, System.IO.SeekOrigin.Begin);

                    // The read count passed to Read decides, in SplitLines, whether text comes
                    // back line by line or as one string.
                    EncodeContent(size, content);
                }

                // Return either string, or byte output
                if (_stringLines != null)
                {
                    if (_lineIndex < _stringLines.Length)
                    {
                        content.Add(new PSObject(_stringLines[_lineIndex]));
                    }
                }
                else if (_lineIndex < _stream.Length)
                {
                    // GetBuffer may be longer than Length, but _lineIndex is bounded by Length
                    // here. The byte is passed as an object, which PowerShell 7's PSObject(int)
                    // constructor would otherwise take as a capacity.
                    content.Add(new PSObject((object)_stream.GetBuffer()[_lineIndex]));
                }
                // Advances on every call, including the first. When the lines or bytes run out,
                // the next call returns an empty list.
                _lineIndex++;
                return content;
            }
        }
        /// <summary>
        /// Keeps every pipeline item seen so far. Each Write re-encodes the whole set and rewrites
        /// it from offset 0 of the same block.
        /// </summary>
        class BlockWriter : IContentWriter
        {
            private StorageManager _stgManager;
            private SetContentDynamicParameters _params;
            private System.IO.MemoryStream _stream;
            /// <summary>
            /// Grows across Write calls and is never cleared, so the payload always covers
            /// everything written in this pipeline.
            /// </summary>
            private ArrayList _content = new ArrayList();
            private string _vendorBlock;
            private string _applicationBlock;

            /// <summary>
            /// Resolves the vendor and application in the same way as BlockReader, falling back to
            /// the session's current application for any part the path leaves out.
            /// </summary>
            public BlockWriter(StorageManager stgManager, SetContentDynamicParameters dynamicParams)
            {
                _stgManager = stgManager;
                _params = dynamicParams;

                String enterprise;
                stgManager.GetStorageParameters(_params.StoragePath, out _vendorBlock, out _applicationBlock, out enterprise);

                Application currentApp = _stgManager.SessionItem.GetCurrentStorageApplication();

                if (_vendorBlock.Equals(String.Empty))
                {
                    _vendorBlock = currentApp.VendorName;
                }
                if (_applicationBlock.Equals(String.Empty))
                {
                    _applicationBlock = currentApp.Name;
                }
            }

            /// <summary>
            /// Builds the full payload for the given items in a new MemoryStream and returns it
            /// rewound to position 0.
            /// </summary>
            private System.IO.Stream GetEncodedContent(IList content)
            {
                _stream = new System.IO.MemoryStream();

                byte[] nextLine = null;

                // The chosen encoding is stored in _params, so later Write calls keep String even
                // if their own items are bytes.
                if (_params.Encoding == FileSystemCmdletProviderEncoding.Unknown)
                {
                    foreach (object obj in content)
                    {
                        if (obj is System.Management.Automation.PSObject)
                        {
                            if (((PSObject)obj).BaseObject is string)
                            {
                                _params.Encoding = FileSystemCmdletProviderEncoding.String;
                                break;
                            }
                            continue;
                        }
                        if (obj is string)
                        {
                            _params.Encoding = FileSystemCmdletProviderEncoding.String;
                            break;
                        }
                    }
                }

                switch (_params.Encoding)
                {
                    case FileSystemCmdletProviderEncoding.Unknown:
                    case FileSystemCmdletProviderEncoding.Byte:
                        // Just write content straight to memory; bytes read back by Get-Content
                        // come wrapped in a PSObject.
                        foreach (object b in content)
                        {
                            // AsPSObject lets both raw boxed bytes and PSObject-wrapped bytes
                            // unbox the same way. An item whose base object is not a byte throws
                            // InvalidCastException.
                            _stream.WriteByte((byte)PSObject.AsPSObject(b).BaseObject);
                        }
                        break;
                    case FileSystemCmdletProviderEncoding.Ascii:
                        // The delimiter follows every item, the last one included, and a single
                        // zero byte then ends the payload.
                        nextLine = System.Text.Encoding.ASCII.GetBytes(_params.Delimiter);
                        foreach (object psObj in content)
                        {
                            byte[] line = System.Text.Encoding.ASCII.GetBytes(psObj.ToString());
                            _stream.Write(line, 0, line.Length);
                            _stream.Write(nextLine, 0, nextLine.Length);
                        }
                        // Null terminated
                        _stream.WriteByte(0);
                        break;
                    case FileSystemCmdletProviderEncoding.UTF7:
                        nextLine = System.Text.Encoding.UTF7.GetBytes(_params.Delimiter);
                        foreach (object psObj in content)
                        {
                            byte[] line = System.Text.Encoding.UTF7.GetBytes(psObj.ToString());
                            _stream.Write(line, 0, line.Length);
                            _stream.Write(nextLine, 0, nextLine.Length);
                        }
                        // Null terminated
                        _stream.WriteByte(0);
                        break;
                    case FileSystemCmdletProviderEncoding.BigEndianUnicode:
                        nextLine = System.Text.Encoding.BigEndianUnicode.GetBytes(_params.Delimiter);
                        foreach (object psObj in content)
                        {
                            byte[] line = System.Text.Encoding.BigEndianUnicode.GetBytes(psObj.ToString());
                            _stream.Write(line, 0, line.Length);
                            _stream.Write(nextLine, 0, nextLine.Length);
                        }
                        // Null terminated 2x for wide characters
                        _stream.WriteByte(0);
                        _stream.WriteByte(0);
                        break;
                    // For example, items "a" and "b" with the default CR LF delimiter give 61 00
                    // 0D 00 0A 00 62 00 0D 00 0A 00 00 00, which is 14 bytes.
                    case FileSystemCmdletProviderEncoding.String:
                        nextLine = System.Text.Encoding.Unicode.GetBytes(_params.Delimiter);
                        // As in the other text cases, each item is taken by its text, so strings
                        // wrapped in a PSObject are written too.
                        foreach (object line in content)
                        {
                            byte[] lineData = System.Text.Encoding.Unicode.GetBytes(line.ToString());
                            _stream.Write(lineData, 0, lineData.Length);
                            _stream.Write(nextLine, 0, nextLine.Length);
                        }
                        // Null terminated 2x for wide characters
                        _stream.WriteByte(0);
                        _stream.WriteByte(0);
                        break;
                    case FileSystemCmdletProviderEncoding.Unicode:
                        nextLine = System.Text.Encoding.Unicode.GetBytes(_params.Delimiter);
                        foreach (object psObj in content)
                        {
                            byte[] line = System.Text.Encoding.Unicode.GetBytes(psObj.ToString());
                            _stream.Write(line, 0, line.Length);
                            _stream.Write(nextLine, 0, nextLine.Length);
                        }
                        // Null terminated 2x for wide characters
                        _stream.WriteByte(0);
                        _stream.WriteByte(0);
                        break;
                    case FileSystemCmdletProviderEncoding.UTF8:
                        nextLine = System.Text.Encoding.UTF8.GetBytes(_params.Delimiter);
                        foreach (object psObj in content)
                        {
                            byte[] line = System.Text.Encoding.UTF8.GetBytes(psObj.ToString());
                            _stream.Write(line, 0, line.Length);
                            _stream.Write(nextLine, 0, nextLine.Length);
                        }
                        // Null terminated
                        _stream.WriteByte(0);
                        break;
                }

                // Rewound so that the chunked write loop in Write reads from the first byte.
                _stream.Seek(0, System.IO.SeekOrigin.Begin);
                return _stream;
            }

            public void Dispose()
            {
                // Nothing unmanaged
            }

            public void Close()
            {
                if (_stream != null)
                {
                    _stream.Close();
                }
            }

            /// <summary>
            /// Offsets are ignored, and every Write rewrites the block from byte 0.
            /// </summary>
            public void Seek(long offset, System.IO.SeekOrigin origin)
            {
            }

            /// <summary>
            /// Resolves the target block, then allocates one when nothing was found. The allocation
            /// size is the parameter value, raised to the rounded-up payload length when that is
            /// larger. Set-Content calls Write once for each pipeline object, so each call writes
            /// the content of all calls so far into the same block.
            /// </summary>
            public IList Write(IList content)
            {
                uint handle = _params.BlockHandle;

                if (handle == uint.MaxValue)
                {
                    // Returns null when no block of that name exists for the vendor and
                    // application, which leads to allocation below. FindStorageApplication still
                    // throws if that application is not in Apps.
                    StorageManager.StorageBlock findBlock = _stgManager.SessionItem.FindBlock(_params.BlockName, _applicationBlock, _vendorBlock);
                    if (findBlock != null)
                    {
                        handle = findBlock.Handle;
                    }
                }

                // Get the output stream
                _content.AddRange(content);
                System.IO.Stream output = GetEncodedContent(_content);

                // This value only applies when allocating. For example, AllocationSize 0 with a
                // 14-byte payload becomes 4096, and a 5000-byte payload becomes 8192.
                uint allocationSize = _params.AllocationSize;
                // Check if output grew beyond allocation size
                if (allocationSize < output.Length)
                {
                    allocationSize = StorageManager.GetAllocationSize((uint)output.Length);
                }

                // Allocate the block if not specified or not found
                if (handle == uint.MaxValue)
                {
                    // The new block is named and not hidden, and Session.AllocateBlock adds it to
                    // the session's list.
                    handle = _stgManager.SessionItem.AllocateBlock(_params.BlockName, allocationSize).Handle;
                }
                // Later Write calls in the same pipeline then reuse this block instead of looking
                // it up or allocating again.
                _params.BlockHandle = handle;

                _stgManager.LockBlock(handle);
                try
                {
                    // Write storage bytes
                    uint pos = 0;
                    // An empty payload makes no WriteBlock calls, but the block is still locked
                    // and unlocked.
                    bool loop = (output.Length > 0);
                    byte[] buffer = new byte[4096];
                    while (loop)
                    {
                        int rlen = output.Read(buffer, 0, buffer.Length);
                        if (rlen > 0)
                        {
                            // The data goes out as base64, and pos advances by the byte count the
                            // firmware reports as written.
                            uint wlen = _stgManager.WriteBlock(handle, pos, Convert.ToBase64String(buffer, 0, rlen));
                            pos += wlen;
                            // A short write ends the loop, leaving the rest of the payload
                            // unwritten.
                            if (wlen != rlen)
                            {
                                loop = false; // could not write all
                            }
                        }
                        else
                        {
                            loop = false;
                        }
                    }
                }
                finally
                {
                    _stgManager.UnlockBlock(handle);
                }

                return content;
            }
        }
        /// <summary>
        /// Drive item for one registered application. It holds the block list for its own and every
        /// other registered application across cmdlet calls.
        /// </summary>
        private class Session : DriveItem
        {
            private StorageManager _stgManager;
            /// <summary>
            /// Names shown as this item's properties. Each one matches a public property below, and
            /// several of them read from firmware when accessed.
            /// </summary>
            private static string[] _propKeys = 
            {
                "BytesAvailable",
                "SessionHandle",
                "ApplicationHandle",
                "StoragePath",
                "Blocks"
            };
            /// <summary>
            /// Each flag makes its Load method fetch blocks from firmware only once per session.
            /// </summary>
            private bool _sharedCached;
            private bool _ownedCached;
            private List<StorageBlock> _items;

            public Session(StorageManager stgManager, String name, DriveItem parent)
                : base(name, new Content(), parent)
            {
                _stgManager = stgManager;
                _items = null;
                // Apps must be an array before loading, because GetApplicationAttributes iterates
                // it. Owned blocks load first, and shared loading then skips the current
                // application so its blocks are not listed twice.
                _stgManager.Apps = new Application[0];
                LoadOwnedBlocks();
                LoadSharedBlocks();
            }
            public override Object GetReturnObject()
            {
                return new NameValuePairItem(this.Name, this.Value);
            }
            public override String[] Properties
            {
                get { return _propKeys; }
            }
            public override void RemoveItem(DriveProvider provider)
            {
                // With -Force the item leaves the drive before unregistering, so it is removed
                // even if unregistration fails. Otherwise a failed unregistration keeps the item.
                if (provider != null && provider.Force.IsPresent)
                {
                    _parent.RemoveChildItem(this);
                    _stgManager.UnregisterApplication();
                }
                else
                {
                    _stgManager.UnregisterApplication();
                    _parent.RemoveChildItem(this);
                }
            }
            public override object GetContentWriterDynamicParameters()
            {
                return new SetContentDynamicParameters();
            }
            public override IContentWriter GetContentWriter(DriveProvider provider)
            {
                // The as cast gives null when the provider's dynamic parameters are of another
                // type.
                return new BlockWriter(_stgManager, provider.GetDynamicParameters() as SetContentDynamicParameters);
            }
            public override object GetContentReaderDynamicParameters()
            {
                return new GetContentDynamicParameters();
            }
            public override IContentReader GetContentReader(DriveProvider provider)
            {
                return new BlockReader(_stgManager, provider.GetDynamicParameters() as GetContentDynamicParameters);
            }
            public override void ClearContent(DriveProvider provider)
            {
            }

            /// <summary>
            /// Removes by reference, so it must be the same StorageBlock object that is held in
            /// _items.
            /// </summary>
            public void DeAllocateBlock(StorageBlock block)
            {
                _items.Remove(block);
            }

            public StorageBlock AllocateBlock(string name, uint size)
            {
                IMI output = _stgManager.AllocateBlock(size, false, name);
                AmtException.CheckResult(output);

                uint blockHandle = uint.Parse(output.GetProperty("BlockHandle").ToString());
                // Records the requested size and the cached AppHandle, which RegisterApplication
                // set through GetCurrentApplicationHandle.
                StorageBlock block = new StorageBlock(_stgManager, blockHandle, size, false, name, _stgManager.AppHandle);
                _items.Add(block);

                return block;
            }
            /// <summary>
            /// Returns null when the current handle is not yet in Apps.
            /// </summary>
            public Application GetCurrentStorageApplication()
            {
                Application result = null;
                foreach (Application app in _stgManager.Apps)
                {
                    if (app.Handle == _stgManager.AppHandle)
                    {
                        result = app;
                        break;
                    }
                }
                return result;
            }
            public Application FindStorageApplication(string appName, string vendorName)
            {
                Application result = null;
                foreach (Application app in _stgManager.Apps)
                {
                    // Vendor and application names are compared without regard to case.
                    if (string.Compare(app.Name, appName, true) == 0 && string.Compare(app.VendorName, vendorName, true) == 0)
                    {
                        result = app;
                        break;
                    }
                }
                if (result == null)
                {
                    throw new StorageOperationException(Intel.Management.PSModule.Properties.Resources.APPLICATION_NOT_FOUND);
                }
                return result;
            }
            /// <summary>
            /// Block names are compared with case, and only blocks owned by the named application
            /// match. Returns null when no block matches.
            /// </summary>
            public StorageManager.StorageBlock FindBlock(string blockName, string appName, string vendorName)
            {
                StorageManager.StorageBlock result = null;
                uint appHandle = FindStorageApplication(appName, vendorName).Handle;
                foreach (StorageBlock block in _items)
                {
                    if (block.Owner == appHandle && block.BlockName.Equals(blockName))
                    {
                        result = block;
                        break;
                    }
                }
                return result;
            }
            public StorageManager.StorageBlock FindBlock(uint handle)
            {
                StorageManager.StorageBlock result = null;
                foreach (StorageBlock block in _items)
                {
                    if (block.Handle == handle)
                    {
                        result = block;
                        break;
                    }
                }
                if (result == null)
                {
                    throw new StorageOperationException(Intel.Management.PSModule.Properties.Resources.BLOCK_NOT_FOUND);
                }
                return result;
            }
            private void LoadSharedBlocks()
            {
                List<StorageBlock> tempItems = null;
                if (_items != null)
                {
                    tempItems = new List<StorageBlock>(_items);
                }
                else
                {
                    tempItems = new List<StorageBlock>();
                }

                if (!_sharedCached)
                {

                    // AppHandles lists every registered application, the current one included.
                    IWI handleArray = _stgManager.GetRegisteredApplications().GetProperty("AppHandles");
                    foreach (object appHandle in handleArray)
                    {
                        uint ownerHandle = uint.Parse(appHandle.ToString());

                        string vendorName;
                        string appName;
                        // Called for every handle before the skip below. This caches each
                        // application in Apps, the current one included, which later name lookups
                        // need. The returned names are not used here.
                        _stgManager.GetApplicationAttributes(ownerHandle, out vendorName, out appName);

                        if (ownerHandle == _stgManager.GetCurrentApplicationHandle())
                        {
                            // The current application's own blocks are loaded already, so it is
                            // skipped.
                            continue;
                        }
                        LoadBlocks(ownerHandle, tempItems);
                    }
                    // _items is replaced only after every application has loaded. A failure
                    // partway through leaves the earlier list in place.
                    _sharedCached = true;
                    _items = tempItems;
                }
            }
            private void LoadOwnedBlocks()
            {
                List<StorageBlock> tempItems = null;
                if (_items != null)
                {
                    tempItems = new List<StorageBlock>(_items);
                }
                else
                {
                    tempItems = new List<StorageBlock>();
                }

                if (!_ownedCached)
                {
                    LoadBlocks(_stgManager.GetCurrentApplicationHandle(), tempItems);
                    _ownedCached = true;
                    _items = tempItems;
                }
            }
            private void LoadBlocks(uint appHandle, List<StorageBlock> list)
            {
                // A null BlockHandles property means the application owns no blocks, so nothing is
                // added.
                IWI handleArray = _stgManager.GetAllocatedBlocks(appHandle).GetProperty("BlockHandles");
                if (handleArray != null)
                {
                    foreach (object blockHandle in handleArray)
                    {
                        uint handle = uint.Parse(blockHandle.ToString());
                        IMI blockAttrs = _stgManager.GetBlockAttributes(handle);

                        // bool.Parse accepts "true" or "false" in any case and throws on anything
                        // else.
                        list.Add(new StorageBlock(_stgManager,
                            handle,
                            uint.Parse(blockAttrs.GetProperty("BlockSize").ToString()),
                            bool.Parse(blockAttrs.GetProperty("BlockHidden").ToString()),
                            blockAttrs.GetProperty("BlockName").ToString(),
                            appHandle));
                    }
                }
            }
            public String SessionHandle
            {
                get
                {
                    return _stgManager.SessionHandle;
                }
            }
            public uint ApplicationHandle
            {
                get
                {
                    return _stgManager.GetCurrentApplicationHandle();
                }
            }
            /// <summary>
            /// Returns a copy, so callers cannot change the session's list.
            /// </summary>
            public StorageBlock[] Blocks
            {
                get
                {
                    return _items.ToArray();
                }
            }
            /// <summary>
            /// Produces "\\Enterprise\Vendor\Application", which GetStorageParameters splits back
            /// into its three parts.
            /// </summary>
            public string StoragePath
            {
                get
                {
                    string applicationName;
                    string vendorName;
                    _stgManager.GetApplicationAttributes(_stgManager.GetCurrentApplicationHandle(), out vendorName, out applicationName);

                    StringBuilder sb = new StringBuilder();
                    sb.Append("\\\\");
                    sb.Append(StorageManager.EncodeName(_stgManager.Enterprise));
                    sb.Append("\\");
                    sb.Append(StorageManager.EncodeName(vendorName));
                    sb.Append("\\");
                    sb.Append(StorageManager.EncodeName(applicationName));

                    return sb.ToString();
                }
            }
            /// <summary>
            /// Each read asks the firmware for the current free space.
            /// </summary>
            public uint BytesAvailable
            {
                get
                {
                    return _stgManager.GetBytesAvailable();
                }
            }
            public override object GetProperty(Collection<string> propList, DriveProvider provider)
            {
                return base.GetProperty(propList, provider);
            }
        }
        public class StorageOperationException : AmtException
        {
            public StorageOperationException(string message)
                : base(message)
            { }
        }
        #endregion

        private IMR _storageRef;

        /// <summary>
        /// Set by RegisterApplication and sent with every session-scoped call.
        /// </summary>
        private string SessionHandle;
        /// <summary>
        /// uint.MaxValue until GetCurrentApplicationHandle fetches and caches the real handle.
        /// </summary>
        private uint AppHandle;

        /// <summary>
        /// Assigned in NewItem after the Session is built. BlockReader, BlockWriter and
        /// StorageBlock.Remove reach the block list through it.
        /// </summary>
        private Session SessionItem;
        /// <summary>
        /// Cache of known applications, searched before GetApplicationAttributes queries the
        /// firmware. It is replaced as a whole array rather than changed in place.
        /// </summary>
        private Application[] Apps;
        private string Enterprise;

        public StorageManager(DriveItem parent)
            : base("3PDStorage", parent)
        {
            // Assumes the drive root is an AmtRootService. Any other root type throws
            // InvalidCastException.
            Intel.Management.Wsman.IWsmanConnection conn = ((AmtRootService)this.GetRoot()).Connection;
            _storageRef = conn.NewReference("AMT_ThirdPartyDataStorageService");
            AppHandle = uint.MaxValue;
        }

        public override String[] Properties
        {
            get { return _propNames; }
        }
        /// <summary>
        /// Each session gets a new StorageManager, so its session handle and caches stay separate
        /// from other sessions and from this container.
        /// </summary>
        public override DriveItem NewItem(String name, String type, Object newItem, DriveProvider provider)
        {
            SessionDynamicParameters dynamicParam = provider.GetDynamicParameters() as SessionDynamicParameters;
            StorageManager stgManager = new StorageManager(this);
            string vendor, app, entName;
            GetStorageParameters(dynamicParam.StoragePath, out vendor, out app, out entName);

            stgManager.Enterprise = entName;
            // Registration must come before the Session constructor, which loads blocks using the
            // new SessionHandle.
            stgManager.RegisterApplication(dynamicParam.UUID, vendor, app, entName);

            // Builds a new array instead of changing _items in place.
            List<DriveItem> tempItems = new List<DriveItem>(this._items);
            Session sessionItem = new Session(stgManager, name, this);
            tempItems.Add(sessionItem);
            _items = tempItems.ToArray();
            stgManager.SessionItem = sessionItem;
            return sessionItem;
        }
        public override object NewItemDynamicParameters(string itemTypeName, object newItemValue)
        {
            return new SessionDynamicParameters();
        }
        /// <summary>
        /// Splits on both slash kinds and drops empty parts. "App" gives only the application,
        /// "Vendor\App" gives vendor and application, and "\\Ent\Vendor\App" gives all three.
        /// </summary>
        public void GetStorageParameters(String path, out string vendor, out string appName, out string entName)
        {
            vendor = string.Empty;
            appName = string.Empty;
            entName = string.Empty;

            char[] chrPath = new char[] { '\\', '/' };

            // A null path throws NullReferenceException here.
            string[] names = path.Split(chrPath, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 1)
            {
                appName = names[0];
            }
            else if (names.Length == 2)
            {
                vendor = names[0];
                appName = names[1];
            }
            else if (names.Length > 2)
            {
                // Parts after the third are ignored, so "E\V\A\X" loses "X".
                entName = names[0];
                vendor = names[1];
                appName = names[2];
            }
        }

        #region WS-MAN methods
        public uint Mtu
        {
            get
            {
                return GetMtu();
            }
        }
        public uint WriteEraseLimit
        {
            get
            {
                return GetWriteEraseLimit();
            }
        }

        /// <summary>
        /// Each timeout property makes its own GetTimeoutValues call, so reading both means two
        /// firmware calls.
        /// </summary>
        public uint LockTimeout
        {
            get
            {
                uint regTimeout;
                uint lockTimeout;
                GetTimeoutValues(out regTimeout, out lockTimeout);
                return lockTimeout;
            }
        }
        public uint RegistrationTimeout
        {
            get
            {
                uint regTimeout;
                uint lockTimeout;
                GetTimeoutValues(out regTimeout, out lockTimeout);
                return regTimeout;
            }
        }
        public uint RetryThreshold
        {
            get
            {
                return _retryThreshold;
            }
            set
            {
                _retryThreshold = value;
            }
        }
        private bool RemoveItem(DriveItem item)
        {
            return (base.RemoveChildItem(item, true));
        }

        /// <summary>
        /// Rounds up to a multiple of 4096. For example, 5000 gives 1 × 4096 = 4096, which is below
        /// 5000, so the result is 8192. 4096 stays 4096 and 0 stays 0.
        /// </summary>
        public static uint GetAllocationSize(uint size)
        {
            uint allocSize = size / 4096;
            allocSize *= 4096;
            if (size > allocSize)
            {
                allocSize += 4096;
            }
            return allocSize;
        }

        private uint GetMtu()
        {
            // Same shape as the wrappers below: build the method input, invoke it, check the
            // result, then parse the output property from its text.
            IMI args = _storageRef.CreateMethodInput("GetMTU");
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return uint.Parse(result.GetProperty("Mtu").ToString());
        }
        private void RegisterApplication(Guid uuid, string vendorName, string appName, string entName)
        {
            // The 16 bytes in ToByteArray order become 32 uppercase hex characters once the dashes
            // are removed.
            string uuidStr = BitConverter.ToString(uuid.ToByteArray());
            uuidStr = uuidStr.Replace("-", "");

            IMI args = _storageRef.CreateMethodInput("RegisterApplication");
            args.SetProperty("CallerUUID", uuidStr);
            args.SetProperty("VendorName", vendorName);
            args.SetProperty("ApplicationName", appName);
            args.SetProperty("EnterpriseName", entName);

            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            this.SessionHandle = result.GetProperty("SessionHandle").ToString();
            // Fetches and caches AppHandle straight away, because AllocateBlock records it as the
            // owner of new blocks.
            GetCurrentApplicationHandle();
        }
        private void RemoveApplication()
        {
            IMI args = _storageRef.CreateMethodInput("RemoveApplication");
            args.SetProperty("SessionHandle", this.SessionHandle);
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
        }
        private void UnregisterApplication()
        {
            IMI args = _storageRef.CreateMethodInput("UnregisterApplication");
            args.SetProperty("SessionHandle", this.SessionHandle);
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
        }
        private uint GetWriteEraseLimit()
        {
            IMI args = _storageRef.CreateMethodInput("GetWriteEraseLimit");
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return uint.Parse(result.GetProperty("WriteEraseLimit").ToString());
        }
        private void GetTimeoutValues(out uint regTimeout, out uint lockTimeout)
        {
            IMI args = _storageRef.CreateMethodInput("GetTimeoutValues");
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            regTimeout = uint.Parse(result.GetProperty("RegistrationTimeout").ToString());
            lockTimeout = uint.Parse(result.GetProperty("LockTimeout").ToString());
        }
        private uint GetBytesAvailable()
        {
            IMI args = _storageRef.CreateMethodInput("GetBytesAvailable");
            args.SetProperty("SessionHandle", this.SessionHandle);
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return uint.Parse(result.GetProperty("BytesAvailable").ToString());
        }
        private IMI AllocateBlock(uint size, bool hidden, string name)
        {
            IMI args = _storageRef.CreateMethodInput("AllocateBlock");
            args.SetProperty("SessionHandle", this.SessionHandle);
            args.SetProperty("BytesRequested", size.ToString());
            // Sent as the text "true" or "false".
            args.SetProperty("BlockHidden", hidden.ToString().ToLower());

            // BlockName is left out for unnamed blocks.
            if (!name.Equals(String.Empty))
            {
                args.SetProperty("BlockName", name);
            }
            IMI result = _storageRef.InvokeMethod(args);

            AmtException.CheckResult(result);
            return result;
        }
        private IMI GetAllocatedBlocks(uint owner)
        {
            IMI args = _storageRef.CreateMethodInput("GetAllocatedBlocks");
            args.SetProperty("SessionHandle", this.SessionHandle);
            args.SetProperty("BlockOwnerApplication", owner.ToString());
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return result;
        }
        private IMI GetBlockAttributes(uint handle)
        {
            IMI args = _storageRef.CreateMethodInput("GetBlockAttributes");
            args.SetProperty("SessionHandle", this.SessionHandle);
            args.SetProperty("BlockHandle", handle.ToString());
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return result;
        }
        private uint WriteBlock(uint handle, uint offset, string data)
        {
            IMI args = _storageRef.CreateMethodInput("WriteBlock");
            args.SetProperty("SessionHandle", this.SessionHandle);
            args.SetProperty("BlockHandle", handle.ToString());
            args.SetProperty("ByteOffset", offset.ToString());
            args.SetProperty("Data", data);
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return uint.Parse(result.GetProperty("BytesWritten").ToString());
        }
        private IMI ReadBlock(uint handle, uint offset, uint count)
        {
            IMI args = _storageRef.CreateMethodInput("ReadBlock");
            args.SetProperty("SessionHandle", this.SessionHandle);
            args.SetProperty("BlockHandle", handle.ToString());
            args.SetProperty("ByteOffset", offset.ToString());
            args.SetProperty("ByteCount", count.ToString());
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return result;
        }
        /// <summary>
        /// Retries only while the return value reads "18". With the default threshold of 5 that is
        /// at most 6 calls and about 1 second of sleeps.
        /// </summary>
        public void LockBlock(uint handle)
        {
            if (_retryThreshold > 0)
            {
                IMI args = _storageRef.CreateMethodInput("LockBlock");
                args.SetProperty("SessionHandle", this.SessionHandle);
                args.SetProperty("BlockHandle", handle.ToString());
                IMI result = _storageRef.InvokeMethod(args);

                string returnValue = result.GetProperty("ReturnValue").ToString();
                for (int tryCount = 0; tryCount < _retryThreshold && returnValue.Equals("18"); tryCount++)
                {
                    Thread.Sleep(200);
                    result = _storageRef.InvokeMethod(args);
                    returnValue = result.GetProperty("ReturnValue").ToString();
                }
                // Only the last attempt is checked, so a return value still "18" after every retry
                // reaches CheckResult.
                AmtException.CheckResult(result);
            }
        }
        public void UnlockBlock(uint handle)
        {
            // Skipped when the threshold is 0, matching LockBlock, so locks and unlocks stay
            // paired.
            if (_retryThreshold > 0)
            {
                IMI args = _storageRef.CreateMethodInput("UnlockBlock");
                args.SetProperty("SessionHandle", this.SessionHandle);
                args.SetProperty("BlockHandle", handle.ToString());
                IMI result = _storageRef.InvokeMethod(args);
                AmtException.CheckResult(result);
            }
        }
        private IMI DeallocateBlock(uint handle)
        {
            IMI args = _storageRef.CreateMethodInput("DeallocateBlock");
            args.SetProperty("SessionHandle", this.SessionHandle);
            args.SetProperty("BlockHandle", handle.ToString());
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return result;
        }
        /// <summary>
        /// The firmware is asked only while AppHandle holds the uint.MaxValue sentinel, and
        /// afterwards the cached value is returned.
        /// </summary>
        private uint GetCurrentApplicationHandle()
        {
            if (this.AppHandle == uint.MaxValue)
            {
                IMI args = _storageRef.CreateMethodInput("GetCurrentApplicationHandle");
                args.SetProperty("SessionHandle", this.SessionHandle);
                IMI result = _storageRef.InvokeMethod(args);
                AmtException.CheckResult(result);
                this.AppHandle = uint.Parse(result.GetProperty("ApplicationHandle").ToString());
            }
            return this.AppHandle;
        }
        private IMI GetRegisteredApplications()
        {
            IMI args = _storageRef.CreateMethodInput("GetRegisteredApplications");
            args.SetProperty("SessionHandle", this.SessionHandle);
            IMI result = _storageRef.InvokeMethod(args);
            AmtException.CheckResult(result);
            return result;
        }
        private void GetApplicationAttributes(uint handle, out string vendorName, out string appName)
        {
            vendorName = string.Empty;
            appName = string.Empty;

            foreach (Application app in Apps)
            {
                if (app.Handle.Equals(handle))
                {
                    vendorName = app.VendorName;
                    appName = app.Name;
                    break;
                }
            }
            // A cache hit is judged by a non-empty application name. Otherwise the firmware is
            // queried and the answer is appended to Apps.
            if (appName.Equals(string.Empty))
            {
                IMI args = _storageRef.CreateMethodInput("GetApplicationAttributes");
                args.SetProperty("SessionHandle", this.SessionHandle);
                args.SetProperty("ApplicationBeingRequested", handle.ToString());
                IMI result = _storageRef.InvokeMethod(args);
                AmtException.CheckResult(result);
                vendorName = result.GetProperty("VendorName").ToString();
                appName = result.GetProperty("ApplicationName").ToString();

                // Apps is replaced with a new array that holds the added entry.
                List<Application> apps = new List<Application>(Apps);
                apps.Add(new Application(handle, vendorName, appName));
                Apps = apps.ToArray();
            }
        }

        #endregion
    }
}
