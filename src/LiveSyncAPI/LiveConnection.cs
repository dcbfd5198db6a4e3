/*
 * Shares a named memory-mapped file between processes as an array of 2048-byte slots, with the
 * header in slot 0 and data blocks after it, plus separate named mappings for variable-size
 * buffers tied to blocks. One side calls Create to make and zero the mapping and add its view and
 * stats blocks, then CommitConnection to list the name under the current user's registry key. The
 * other side finds names through GetActiveConnections and attaches with Open. Both sides
 * coordinate through the header's Busy owner, status bits and timestamps, and NotifyLordero posts
 * a window message to wake the other process. Close releases the mappings, and Destroy also
 * removes the registry entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using removeDoubleRenderers;

namespace LiveSyncAPI
{
    public class LiveConnection : IDisposable
    {
        /// <summary>
        /// Shared by every LiveConnection in the process; CreateBlock and BlockSetStatus with bit 1
        /// pre-increment it, so block timestamps start at 1 and keep rising across connections.
        /// </summary>
        protected static UInt32 currentBlockTimeStamp = 0;

        /// <summary> Maximum path length. </summary>
        public const int MAX_PATH = 260;

        /// <summary> Size of a library ID. </summary>
        public const int LIBRARY_ID_SIZE = 128;

        /// <summary> Size of a GUID. </summary>
        public const int GUID_SIZE = 64;

        /// <summary> API version. </summary>
        public const int Version = 1;

        /// <summary> Size in bytes of each block. </summary>
        public const int BlockSize = 2048;

        /// <summary> Default wait time in use the connection. </summary>
        public const int MaxWaitTimeInUs = 1000;

        /// <summary> Lordero message ID. </summary>
        public const UInt32 WM_LORDERO_MSG = 34601;

        /// <summary>
        /// Written into the header as ServerProcessID and compared with Busy to tell whether this
        /// process holds the lock.
        /// </summary>
        protected UInt32 currentProcessID;
        /// <summary>
        /// True only from Create until CommitConnection has run once.
        /// </summary>
        protected bool firstSync;
        protected MemoryMappedFile mainFile;
        protected MemoryMappedViewAccessor mainBuf;
        internal BlockHeader pHeader;
        /// <summary>
        /// Offset of block slot 0 inside the main view, equal to the header's BlockSize, because
        /// the header fills the first slot.
        /// </summary>
        protected UInt32 pData;
        /// <summary>
        /// One reused Block whose DataOffset each scan moves from slot to slot; after a scan it
        /// points at the last slot looked at.
        /// </summary>
        protected Block pCursor;
        /// <summary>
        /// Pre-incremented in CreateBlock, so ids start at 1 and 0 is left to the zeroed free
        /// slots.
        /// </summary>
        protected UInt32 uniqueBlockId;
        /// <summary>
        /// Create starts it at 0 and Open at 0x80000000, so buffer ids made by the two sides fall
        /// in separate ranges once cast to UInt32.
        /// </summary>
        protected Int64 uniqueBufferId;
        /// <summary>
        /// Which buffer ids belong to each block, so DeleteBlock can close them together with the
        /// block.
        /// </summary>
        private Dictionary<uint, HashSet<uint>> blockIdToBuffers;
        /// <summary>
        /// Buffer mappings and views held by this process, keyed by buffer id: both buffers it
        /// created and ones it opened by name.
        /// </summary>
        private Dictionary<uint, BufferDesc> bufferToBufferDesc;
        /// <summary>
        /// Holds one buffer's mapping and view; for a buffer opened by name the view stays null
        /// until OpenBuffer first needs it.
        /// </summary>
        protected class BufferDesc
        {
            public MemoryMappedFile hFile;
            public MemoryMappedViewAccessor pView;
        };
        /// <summary>
        /// Empty while closed; Destroy relies on it to find the registry value to remove.
        /// </summary>
        protected string connectionName = "";

        /// <summary>
        /// Window handles cached by FindLorderoWindows; emptied whenever posting fails, so the next
        /// NotifyLordero searches again.
        /// </summary>
        protected List<System.IntPtr> lorderoWindows = new List<nint>();

        protected BlockView pBlockView;         // may be null if connection is not fully established yet
        protected BlockStats pBlockStats;       // may be null if connection is not fully established yet

        public static UInt32 CurrentBlockTimeStamp
        {
            get => currentBlockTimeStamp;
        }

        /// <summary>
        /// Removes the named value and ignores a missing one; empty names are skipped and every
        /// failure is swallowed, so the result is always 0.
        /// </summary>
        protected int DeleteRegKey(string name)
        {
            if (name.Length == 0)
                return 0;

            try
            {
                RegistryKey hKey = Registry.CurrentUser.CreateSubKey("Software\\ElraLor\\LiveConnections");
                hKey.DeleteValue(name, false);
                hKey.Close();
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Clears size bytes starting at ofs, measured from the start of the main view, by writing
        /// through a raw pointer taken from the view handle, one byte per parallel iteration. Does
        /// nothing when no view is open.
        /// </summary>
        protected unsafe void ZeroMemory(uint ofs, uint size)
        {
            if (mainBuf == null)
                return;

            unsafe
            {
                byte* dstPtr = null;
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    mainBuf.SafeMemoryMappedViewHandle.AcquirePointer(ref dstPtr);
                    if (dstPtr != null)
                    {
                        Parallel.For(ofs, (long)ofs + size, i => dstPtr[i] = 0);
                    }
                }
                finally
                {
                    // The pointer is released only when it was acquired, which keeps acquire and
                    // release paired.
                    if (dstPtr != null) {
                        mainBuf.SafeMemoryMappedViewHandle.ReleasePointer();
                    }
                }
            }
        }
        /// <summary>
        /// Returns null for id 0 and for ids this process has neither created nor opened.
        /// </summary>
        protected BufferDesc GetBufferDescr(uint bufferId)
        {
            BufferDesc pBufferDesc = null;

            if (bufferId != 0)
                bufferToBufferDesc.TryGetValue(bufferId, out pBufferDesc);

            return pBufferDesc;
        }
        /// <summary>
        /// Only processes named Lordero give window handles; l2 and l3 are not used further. A
        /// process with no main window adds a zero handle.
        /// </summary>
        private bool FindLorderoWindows()
        {
            var l1 = Process.GetProcessesByName("Lordero");
            var l2 = Process.GetProcessesByName("Quest3D");
            var l3 = l1.Union(l2);
            if (l1.Length == 0)
                return false;

            foreach(var process in l1)
                lorderoWindows.Add(process.MainWindowHandle);

            return lorderoWindows.Count > 0;
        }

        /// <summary>
        /// Lists registered names whose value matches requestedVersion (0 accepts any), keeps only
        /// those whose mapping still exists and deletes the others from the registry. Any exception
        /// ends the work, and the names found active up to that point are returned.
        /// </summary>
        public List<string> GetActiveConnections(uint requestedVersion = 0)
        {
            var names = new List<string>();
            var activeNames = new List<string>();

            try
            {
                RegistryKey hKey = Registry.CurrentUser.CreateSubKey("Software\\ElraLor\\LiveConnections");
                foreach (string valueName in hKey.GetValueNames())
                {
                    // A value that can't be converted throws, which ends the whole scan through
                    // the catch below.
                    uint version = Convert.ToUInt32(hKey.GetValue(valueName, 0));
                    if (requestedVersion == 0 || requestedVersion == version)
                        names.Add(valueName);
                }
                hKey.Close();

                foreach (string name in names)
                {
                    if (IsValidConnectionName(name))
                        activeNames.Add(name);
                    else
                        DeleteRegKey(name);
                }
            }
            catch (Exception)
            {
            }

            return activeNames;
        }

        /// <summary>
        /// True when the mapping can be opened right now; it is closed again at once. Backslashes
        /// become slashes under the session's Local namespace, e.g. "a\b" becomes "Local\a/b".
        /// </summary>
        public bool IsValidConnectionName(string name)
        {
            string objName = "Local\\" + name.Replace(@"\", "/");
            try
            {
                MemoryMappedFile hFile = MemoryMappedFile.OpenExisting(objName, MemoryMappedFileRights.ReadWrite, HandleInheritability.Inheritable);
                if (hFile != null)
                {
                    hFile.Dispose();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public LiveConnection()
        {
            currentProcessID = (uint)Process.GetCurrentProcess().Id;
            blockIdToBuffers = new Dictionary<uint, HashSet<uint>>();
            bufferToBufferDesc = new Dictionary<uint, BufferDesc>();
        }

        /// <summary>
        /// The finalizer only closes the mappings; removing the registry value is left to Destroy.
        /// </summary>
        ~LiveConnection()
        {
            Close();
        }

        public void Dispose()
        {
            Destroy();
        }

        public virtual BlockHeader GetHeader() { return pHeader; }

        /// <summary>
        /// One extra slot holds the header. Example: the default 5000 gives 5001 × 2048 =
        /// 10,242,048 bytes, with data blocks starting at 2048. CreateNew throws if a mapping of
        /// that name already exists.
        /// </summary>
        public virtual int Create(string name, uint capacityInBlocks = 5000)
        {
            if (IsOpen())       // May have had a leftover open connection. Clean it up.
                Close();

            uint capacityInBytes = (capacityInBlocks + 1) * BlockSize;
            string objName = "Local\\" + name.Replace(@"\", "/");

            mainFile = MemoryMappedFile.CreateNew(objName, capacityInBytes, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, HandleInheritability.Inheritable);
            InterProcessSecurity.SetLowIntegrityLevel(mainFile.SafeMemoryMappedFileHandle);
            mainBuf = mainFile.CreateViewAccessor(0, capacityInBytes, MemoryMappedFileAccess.ReadWrite);

            // Every slot must read Type 0 so that CreateBlock treats it as free.
            this.ZeroMemory(0, capacityInBytes);

            pHeader = new BlockHeader(mainBuf);
            pHeader.DataOffset = 0;
            pHeader.Type = (uint)HeaderValue.TYPE;
            pHeader.Size = BlockHeader.StructSize;
            pHeader.BlockId = 0;                    // Vital!
            pHeader.Status = 0;
            pHeader.TimeStamp = 1;
            pHeader.Version = Version;
            pHeader.Busy = 0;
            pHeader.BufferSizeInBytes = capacityInBytes;
            pHeader.BlockSize = BlockSize;
            pHeader.CapacityInBlocks = capacityInBlocks;
            pHeader.ValidBlockCount = 1;
            pHeader.LastValidBlock = 1;
            pHeader.ServerProcessID = currentProcessID;
            pHeader.DataTimeStamp = 1;
            pHeader.AData = 0;

            // Slot i then begins at 2048 + i × 2048, so slot 3 starts at 8192.
            pData = pHeader.BlockSize;
            pCursor = new Block(mainBuf, pData);

            uniqueBufferId = 0;
            uniqueBlockId = 0;

            // These are the first two blocks, so they get block ids 1 and 2; both calls need
            // pHeader, pData and pCursor set up above.
            pBlockView = CreateBlock<BlockView>((uint)BlockType.viewSync);
            pBlockStats = CreateBlock<BlockStats>((uint)BlockType.stats);

            connectionName = name;
            // Lets the next CommitConnection register the name, once.
            firstSync = true;
            // An empty list makes the next NotifyLordero search the running processes again.
            lorderoWindows.Clear();

            return (0);
        }

        /// <summary>
        /// The registry value is removed only while open, because Close clears connectionName.
        /// </summary>
        public virtual void Destroy()
        {
            if (IsOpen())
                DeleteRegKey(connectionName);
            Close();
        }

        /// <summary>
        /// Returns -1 when no mapping of that name exists. A view size of 0 maps the whole object,
        /// and the slot layout is read from the creator's header, so both sides compute the same
        /// offsets. pBlockView and pBlockStats stay null here, so UpdateCameraSync and SendStats do
        /// nothing on a connection made this way.
        /// </summary>
        public virtual int Open(string name)
        {
            if (IsOpen())       // May have had a leftover open connection. Clean it up.
                Close();

            string objName = "Local\\" + name.Replace(@"\", "/");
           try
            {
                mainFile = MemoryMappedFile.OpenExisting(objName, MemoryMappedFileRights.ReadWrite, HandleInheritability.Inheritable);
            }
            catch (Exception)
            {
                return -1;
            }
            
            InterProcessSecurity.SetLowIntegrityLevel(mainFile.SafeMemoryMappedFileHandle);
            mainBuf = mainFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);

            pHeader = new BlockHeader(mainBuf);
            pData = pHeader.BlockSize;
            pCursor = new Block(mainBuf, pData);
            uniqueBufferId = 0x80000000;

            connectionName = name;

            return 0;
        }

        /// <summary>
        /// Releases the shared lock if this process holds it, disposes each tracked buffer mapping
        /// and view, then the main view and file, and nulls the fields; IsOpen turns false because
        /// mainBuf becomes null. The registry value is left alone.
        /// </summary>
        public virtual void Close()
        {
            if (!IsOpen())
                return;

            ClearBusy();

            foreach (KeyValuePair<uint, BufferDesc> pair in bufferToBufferDesc)
            {
                BufferDesc bufferDesc = pair.Value;
                if (bufferDesc.hFile != null)
                {
                    bufferDesc.hFile.Dispose();
                }
                if (bufferDesc.pView != null)
                {
                    bufferDesc.pView.Dispose();
                }
            }
            bufferToBufferDesc.Clear();
            blockIdToBuffers.Clear();

            if (mainBuf != null)
            {
                mainBuf.SafeMemoryMappedViewHandle.Close();
                mainBuf.Dispose();
            }

            if (mainFile != null)
            {
                mainFile.Dispose();
            }

            mainFile = null;
            mainBuf = null;
            pHeader = null;
            pData = 0;
            pCursor = null;

            pBlockView = null;
            pBlockStats = null;

            connectionName = "";
        }

        /// <summary>
        /// Acts only on the first call after Create: writes the name with DWORD value 1, which
        /// GetActiveConnections compares with requestedVersion. Registry failures are swallowed.
        /// </summary>
        public int CommitConnection()
        {
            if (!firstSync)
                return 0;

            firstSync = false;
            
            // Connection created so let any registered client know about it
            try
            {
                RegistryKey hKey = Registry.CurrentUser.CreateSubKey("Software\\ElraLor\\LiveConnections");
                hKey.SetValue(connectionName, 1, RegistryValueKind.DWord);
                hKey.Close();
            }
            catch (Exception)
            {
            }

            return 0;
        }

        public virtual bool IsOpen() { return mainBuf != null; }

        public virtual string GetConnectionName() { return connectionName; }

        /// <summary>
        /// Bit 1 also bumps the header's TimeStamp and DataTimeStamp, so readers watching either
        /// counter see a change; other bits are only ORed in.
        /// </summary>
        public virtual void SetStatus(uint flag)
        {
            if (!IsOpen())
                return;

            if ((flag & 1) == 1)
            {
                ++pHeader.TimeStamp;
                ++pHeader.DataTimeStamp;
            }

            pHeader.Status |= flag;
        }

        public virtual void ClearStatus(uint flag)
        {
            if (!IsOpen())
                return;

            pHeader.Status &= ~flag;
        }

        /// <summary>
        /// The default mask 0xff returns the low eight status bits.
        /// </summary>
        public virtual UInt32 GetStatus(uint flag = 0xff)
        {
            if (!IsOpen())
                return 0;

            return pHeader.Status & flag;
        }

        /// <summary>
        /// Gives the lock only when no process holds it, in one atomic compare on the shared header.
        /// waitTimeUs is not used.
        /// </summary>
        public virtual bool SetBusy(uint waitTimeUs = MaxWaitTimeInUs)
        {
            return pHeader.TrySetBusy(currentProcessID);
        }

        /// <summary>
        /// Busy is left alone when another process holds it.
        /// </summary>
        public virtual void ClearBusy()
        {
            if (!IsOpen())
                return;

            if (pHeader.Busy == currentProcessID)
                pHeader.Busy = 0;
        }

        public virtual UInt32 DataTimeStamp
        {
            get
            {
                if (!IsOpen())
                    return 0;

                return pHeader.DataTimeStamp;
            }

            set
            {
                if (!IsOpen())
                    return;
                pHeader.DataTimeStamp = value;
            }
        }
        /// <summary>
        /// A connection counts as client-connected while header status bit 2 is clear.
        /// </summary>
        public bool IsClientConnected()
        {
            return IsOpen() && GetStatus(2) == 0;
        }
        /// <summary>
        /// Takes the first slot whose Type is 0 among all CapacityInBlocks slots, zeroes it and
        /// wraps it as T. Returns null when closed, when every slot is taken, or for the header
        /// type. Each new block gets the next id, a fresh timestamp and a Size chosen by type, and
        /// raises ValidBlockCount.
        /// </summary>
        public virtual T? CreateBlock<T>(UInt32 blockType) where T : Block, new()
        {
            if (!IsOpen() || blockType == (UInt32)HeaderValue.TYPE)
                return null;

            T pBlock = null;

            for (uint index = 0; index < pHeader.CapacityInBlocks; index++)
            {
                pCursor.DataOffset = pData + index * BlockSize;
                if (pCursor.Type == 0)
                {
                    this.ZeroMemory(pCursor.DataOffset, BlockSize);
                    pBlock = new T
                    {
                        View = mainBuf,
                        DataOffset = pCursor.DataOffset
                    };

                    // LastValidBlock bounds the later scans, so it must cover the highest slot in
                    // use.
                    if (pHeader.LastValidBlock < index)
                        pHeader.LastValidBlock = index;

                    break;
                }
            }

            if (pBlock != null)
            {
                pBlock.BlockId = ++uniqueBlockId;
                pBlock.Type = blockType;
                pBlock.Status = 0;
                pBlock.TimeStamp = ++currentBlockTimeStamp;

                switch ((BlockType)blockType)
                {
                    case BlockType.surface: pBlock.Size = BlockSurface.StructSize; break;
                    case BlockType.viewSync: pBlock.Size = BlockView.StructSize; break;
                    case BlockType.stats: pBlock.Size = BlockStats.StructSize; break;
                    default: pBlock.Size = Block.StructSize; break;
                }

                pHeader.ValidBlockCount++;
            }

            return pBlock;
        }

        /// <summary>
        /// Zeroes the slot of the block with that id, marks it free and lowers the counters, then
        /// closes each buffer recorded for the id. An unknown id still runs the buffer cleanup and
        /// still returns 0.
        /// </summary>
        public virtual int DeleteBlock(UInt32 blockId)
        {
            if (!IsOpen())
                return -1;

            for (uint index = 0; index <= pHeader.LastValidBlock; index++)
            {
                pCursor.DataOffset = pData + index * BlockSize;
                if (pCursor.BlockId == blockId)
                {
                    this.ZeroMemory(pCursor.DataOffset, BlockSize);
                    pCursor.Type = 0;
                    pHeader.ValidBlockCount--;

                    // Trimmed only when the freed slot was the last one; a gap lower down leaves
                    // LastValidBlock as it is.
                    if (pHeader.LastValidBlock == index)
                        pHeader.LastValidBlock--;

                    break;
                }
            }

            lock (blockIdToBuffers)
            {
                var buffers = new HashSet<uint>();
                if (blockIdToBuffers.TryGetValue(blockId, out buffers))
                {
                    foreach (var bufferId in buffers)
                    {
                        CloseBuffer(bufferId);
                    }
                }
                blockIdToBuffers.Remove(blockId);
            }

            return (0);
        }

        /// <summary>
        /// Counts blocks of the type whose status bits under mask equal flag's bits under mask;
        /// mask 0 counts them all. Example: mask 3 with flag 1 counts blocks whose two low status
        /// bits are 01.
        /// </summary>
        public virtual int GetBlockCount(UInt32 blockType, UInt32 mask = 0, UInt32 flag = 0)
        {
            if (!IsOpen())
                return 0;

            int count = 0;
            uint matchValue = flag & mask;
            for (uint index = 0; index <= pHeader.LastValidBlock; index++)
            {
                pCursor.DataOffset = pData + index * BlockSize;
                if (pCursor.Type == blockType)
                {
                    if ((mask == 0) || ((pCursor.Status & mask) == matchValue))
                        ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// Wraps the first slot up to LastValidBlock whose BlockId matches; the returned T shares
        /// the main view, so its fields read and write the shared memory.
        /// </summary>
        public virtual T? GetBlock<T>(UInt32 blockId) where T : Block, new()
        {
            if (!IsOpen())
                return null;

            for (uint index = 0; index <= pHeader.LastValidBlock; index++)
            {
                pCursor.DataOffset = pData + index * BlockSize;
                if (pCursor.BlockId == blockId)
                {
                    T block = new T();
                    block.View = mainBuf;
                    block.DataOffset = pCursor.DataOffset;

                    return block;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches as GetBlockCount does and returns a new wrapper for each matching slot, in slot
        /// order; the list is empty when closed.
        /// </summary>
        public virtual List<T> GetBlocks<T>(UInt32 blockType, UInt32 mask = 0, UInt32 flag = 0) where T : Block, new()
        {
            var pBlocks = new List<T>();

            if (IsOpen())
            {
                uint matchValue = flag & mask;
                for (uint index = 0; index <= pHeader.LastValidBlock; index++)
                {
                    pCursor.DataOffset = pData + index * BlockSize;
                    if (pCursor.Type == blockType)
                    {
                        if ((mask == 0) || ((pCursor.Status & mask) == matchValue))
                        {
                            pBlocks.Add(new T
                            {
                                View = mainBuf,
                                DataOffset = pCursor.DataOffset
                            });
                        }

                    }
                }
            }
            return pBlocks;
        }

        /// <summary>
        /// Null blocks are ignored; bit 1 gives the block a new timestamp so readers can tell it
        /// changed.
        /// </summary>
        public virtual void BlockSetStatus(Block pBlock, UInt32 flag)
        {
            if (pBlock == null)
                return;

            if ((flag & 1) == 1)
                pBlock.TimeStamp = ++currentBlockTimeStamp;

            pBlock.Status |= flag;
        }

        public virtual void BlockClearStatus(Block pBlock, UInt32 flag)
        {
            pBlock.Status &= ~(flag);
        }

        public virtual UInt32 BlockGetStatus(Block pBlock, UInt32 flag)
        {
            return pBlock.Status & flag;
        }

        /// <summary>
        /// Makes a new named mapping of size bytes for blockId and records it for DeleteBlock. The
        /// name uses the header's ServerProcessID and the id as eight hex digits, e.g. process 1234
        /// and id 5 give "Local\LiveSyncAPI/1234/00000005", so the other side can open it with
        /// OpenBuffer from the id alone.
        /// </summary>
        public virtual UInt32 CreateBuffer(UInt32 blockId, UInt32 size)
        {
            UInt32 bufferId;
            var bufferDesc = new BufferDesc();
            // Only the id counter and the two maps change under the lock; the mapping itself is
            // made after it.
            lock (bufferToBufferDesc)
            {
                bufferId = (UInt32)(++uniqueBufferId);
                bufferToBufferDesc.Add(bufferId, bufferDesc);

                HashSet<uint>? buffers = null;
                if (!blockIdToBuffers.TryGetValue(blockId, out buffers))
                {
                    buffers = new HashSet<uint>();
                    blockIdToBuffers.Add(blockId, buffers);
                }

                buffers.Add(bufferId);
            }

            string objName = String.Format(@"Local\LiveSyncAPI/{0}/{1:X8}", pHeader.ServerProcessID, bufferId);
            bufferDesc.hFile = MemoryMappedFile.CreateNew(objName, size, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, HandleInheritability.Inheritable);
            InterProcessSecurity.SetLowIntegrityLevel(bufferDesc.hFile.SafeMemoryMappedFileHandle);
            bufferDesc.pView = bufferDesc.hFile.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite);

            return bufferId;
        }

        /// <summary>
        /// Drops the id from every block's set first, so a later DeleteBlock does not close it
        /// again, then closes it.
        /// </summary>
        public virtual void DeleteBuffer(UInt32 bufferId)
        {
            if (bufferId == 0)
                return;

            foreach (var blockBuffers in blockIdToBuffers)
                blockBuffers.Value.Remove(bufferId);

            CloseBuffer(bufferId);
        }

        /// <summary>
        /// Returns the cached view when there is one; otherwise opens the mapping under the name
        /// CreateBuffer uses and caches it, so repeated calls share one view. OpenExisting throws
        /// when no such buffer exists, and a view size of 0 covers the whole mapping.
        /// </summary>
        public virtual MemoryMappedViewAccessor? OpenBuffer(UInt32 bufferId)
        {
            BufferDesc? bufferDesc = GetBufferDescr(bufferId);
            if (bufferDesc == null)
            {
                string objName = String.Format(@"Local\LiveSyncAPI/{0}/{1:X8}", pHeader.ServerProcessID, bufferId);

                MemoryMappedFile hFile = MemoryMappedFile.OpenExisting(objName, MemoryMappedFileRights.ReadWrite, HandleInheritability.Inheritable);
                InterProcessSecurity.SetLowIntegrityLevel(hFile.SafeMemoryMappedFileHandle);

                bufferDesc = new BufferDesc
                {
                    hFile = hFile,
                    pView = null
                };

                bufferToBufferDesc.Add(bufferId, bufferDesc);
            }

            MemoryMappedViewAccessor? pView = bufferDesc.pView;
            if (pView == null)
            {
                pView = bufferDesc.hFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
                if (pView != null)
                    bufferDesc.pView = pView;
            }

            return pView;
        }

        /// <summary>
        /// Disposes the view before the file and drops the entry; unknown ids are ignored.
        /// </summary>
        public virtual void CloseBuffer(UInt32 bufferId)
        {
            if (bufferId == 0)
                return;

            BufferDesc? bufferDesc = GetBufferDescr(bufferId);
            if (bufferDesc != null)
            {
                if (bufferDesc.pView != null)
                {
                    bufferDesc.pView.Dispose();
                }
                if (bufferDesc.hFile != null)
                {
                    bufferDesc.hFile.Dispose();
                }
            }

            bufferToBufferDesc.Remove(bufferId);
        }

        public virtual void SetL(string l)
        {
            if (!IsOpen())
                return;
        }

        public virtual string GetL()
        {
            if (!IsOpen())
                return "";
            return pHeader.LData;
        }

        public virtual void SetV(string v)
        {
            if (!IsOpen())
                return;

            pHeader.VData = v;
        }

        public virtual string GetV()
        {
            if (!IsOpen())
                return "";
            return pHeader.VData;
        }


        public virtual bool IsReadyLV()
        {
            if (!IsOpen())
                return false;
            return pHeader.IsValidV && pHeader.IsValidL;
        }

        public virtual void SetA(uint value)
        {
            if (!IsOpen())
                return;

            pHeader.AData = value;
        }

        public virtual UInt32 GetA()
        {
            if (!IsOpen())
                return 0;

            return pHeader.AData;
        }

        /// <summary>
        /// Writes the camera into the view block, skipping null reference fields so their old
        /// values stay, then sets the block's changed bit with a new timestamp. Command 2 is posted
        /// only when sync is on.
        /// </summary>
        public void UpdateCameraSync(bool syncEnabled, Camera? camera = null)
        {
            if ((!IsOpen()) || (pBlockView == null))
                return;

            pBlockView.SyncEnabled = syncEnabled ? (uint)1 : (uint)0;
            if (camera != null)
            {
                // The block's changed bit is cleared before LookAt is written, so a reader won't
                // treat a half-written view as new. The BlockSetStatus below sets it again.
                if (syncEnabled && (camera.lookAt != null)) {       // Prevent Lordero from messing with things
                    BlockClearStatus(pBlockView, 1);
                    pBlockView.LookAt = camera.lookAt;
                }
                
                pBlockView.Fov = camera.fov;
                pBlockView.CameraType = camera.type;
                if (camera.name != null)
                {
                    pBlockView.Name = camera.name;
                }
                if (camera.pos != null)
                {
                    pBlockView.Pos = camera.pos;
                }
                if (camera.dir != null)
                {
                    pBlockView.Dir = camera.dir;
                }
                if (camera.up != null)
                {
                    pBlockView.Up = camera.up;
                }

                pBlockView.Near = camera.near;
                pBlockView.Far = camera.far;
                pBlockView.Width = camera.width;
                pBlockView.Height = camera.height;
            }

            BlockSetStatus(pBlockView, 1);

            if (syncEnabled)
                NotifyLordero(2);
        }

        /// <summary>
        /// Builds a JSON object by hand: Integer values go in as written, others are URL-encoded
        /// and quoted. Example: fps as (Integer, "60") and name as (String, "a b") give
        /// {"fps":60,"name":"a+b"}. The text is then stored as UTF-16 in a buffer of the stats
        /// block.
        /// </summary>
        public void SendStats(Dictionary<string, System.Tuple<JsonDataType, string>> stats)
        {
            if ((!IsOpen()) || (pBlockStats == null))
                return;

            string jsonString = "";
            string prefix = "{";
            foreach (var stat in stats)
            {
                jsonString += prefix + '\"' + stat.Key + "\":";
                JsonDataType valueType = stat.Value.Item1;
                switch (valueType)
                {
                    case JsonDataType.Integer:  // Number
                        jsonString += stat.Value.Item2;
                        break;
                    default:                    // String
                        jsonString += '\"' + WebUtility.UrlEncode(stat.Value.Item2) + '\"';
                        break;
                }
                prefix = ",";
            }
            jsonString += "}";

            // tmp is the text's size in bytes, and the buffer is made twice that so later, longer
            // texts can reuse it.
            uint tmp = (uint)jsonString.Length * 2;  // *2 for UCS2
            UInt32 bufferSize = 2 * tmp;

            if (pBlockStats.JsonBufferId == 0) {
                pBlockStats.JsonBufferId = CreateBuffer(pBlockStats.BlockId, bufferSize);
                pBlockStats.JsonBufferSize = bufferSize;
            }
            else {
                // The text and its '\0' must fit, so a buffer of just the text's size is made again.
                if (pBlockStats.JsonBufferSize <= tmp) {
                    // Example: a 10-char text makes a 40-byte buffer; a later 19-char text needs
                    // 38 bytes plus 2 for '\0' and still fits, while a 20-char text gives tmp 40,
                    // so a new 80-byte buffer is made.
                    DeleteBuffer(pBlockStats.JsonBufferId);
                    pBlockStats.JsonBufferId = CreateBuffer(pBlockStats.BlockId, bufferSize);
                    pBlockStats.JsonBufferSize = bufferSize;
                }
            }

            MemoryMappedViewAccessor view = OpenBuffer(pBlockStats.JsonBufferId);
            if (view != null) {
                // The text ends with a '\0', where GetStatsString cuts, so the bytes of a longer
                // earlier text after it are not read.
                char[] chars = (jsonString + '\0').ToCharArray();
                // Each char takes two bytes, so len + 1 chars need 2 × len + 2 bytes, which the
                // size rules above keep inside the buffer.
                view.WriteArray(0, chars, 0, chars.Count());
            }
        }

        /// <summary>
        /// Reads the JSON from the first stats block, whichever side made it: JsonBufferSize / 2
        /// UTF-16 chars, cut at the first '\0'. statsString is left unchanged when there is no
        /// stats block or buffer. Returns the buffer's capacity in chars, not the text's length,
        /// and 0 when nothing was read.
        /// </summary>
        public UInt32 GetStatsString(ref string statsString)
        {
            UInt32 charCount = 0;
            List<BlockStats> statsBlocks = GetBlocks<BlockStats>((uint)BlockType.stats, 0, 0);
            if (statsBlocks.Count > 0) {
                BlockStats blockStats = statsBlocks[0];

                if ((blockStats.JsonBufferId > 0) && (blockStats.JsonBufferSize > 0)) {
                    var view = OpenBuffer(blockStats.JsonBufferId);
                    if (view != null) {
                        charCount = blockStats.JsonBufferSize / 2;  // UTF16
                        char[] temp = new char[charCount];
                        view.ReadArray(0, temp, 0, (int)charCount);
                        string tmp = new string(temp);
                        statsString = tmp.Substring(0, tmp.IndexOf('\0'));
                        CloseBuffer(blockStats.JsonBufferId);
                    }
                }
            }

            return charCount;
        }

        /// <summary>
        /// Searches for target windows only when none are cached, then posts WM_LORDERO_MSG with
        /// data and cmd to each one; any failed post or exception clears the cache so the next call
        /// searches again.
        /// </summary>
        public void NotifyLordero(UInt32 cmd, UInt32 data = 0)
        {
            if (lorderoWindows.Count == 0 && !FindLorderoWindows())
                return;

            bool reset = false;

            try
            {
                foreach (var win in lorderoWindows)
                {
                    if (!RevitExporter.RevitWindowUtility.NativePostMessage(win, WM_LORDERO_MSG, data, cmd))
                        reset = true;
                }
            }
            catch (Exception)
            {
                reset = true;
            }

            if (reset)
                lorderoWindows.Clear();
        }
    } // class

    /// <summary>
    /// Gives a kernel object a low integrity mandatory label with no-write-up, built from the SDDL
    /// string, so that processes at low integrity can open it too. Failures at any step are silent,
    /// and the parsed descriptor is freed whenever it was made.
    /// </summary>
    class InterProcessSecurity
    {
        public static void SetLowIntegrityLevel(SafeHandle hObject)
        {
            IntPtr pSD = IntPtr.Zero;
            uint sdLength = 0;
            IntPtr pSacl;
            IntPtr saclPresent;
            IntPtr saclDefaulted;

            if(NativeMethods.ConvertStringSecurityDescriptorToSecurityDescriptor("S:(ML;;NW;;;LW)", NativeMethods.SDDL_REVISION_1, ref pSD, ref sdLength))
            {
                if (NativeMethods.GetSecurityDescriptorSacl(pSD, out saclPresent, out pSacl, out saclDefaulted))
                {
                    int nResult = NativeMethods.SetSecurityInfo(hObject,
                            NativeMethods.SE_OBJECT_TYPE.SE_KERNEL_OBJECT,
                            NativeMethods.SECURITY_INFORMATION.LABEL_SECURITY_INFORMATION,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            pSacl
                    );
                }
                NativeMethods.LocalFree(pSD);
            }
        }
    }
} // namespace
