/*
 * Gives typed, offset-based read and write access to records packed in a shared memory-mapped
 * buffer, plus a plain managed camera value. ViewAccessor holds the mapped view and a base offset,
 * and each field offset is added to that base; with no view, reads return defaults and writes are
 * skipped. Block is the 20-byte prefix that starts each record, and BlockHeader sits at offset 0
 * and adds buffer-wide fields and an atomic busy flag. BlockSurface, BlockView and BlockStats
 * append their fields after that prefix, and Geometry reads a three-count header followed by
 * packed arrays. The Block constructors write to shared memory, so building an accessor over
 * existing data changes BlockId and, in subclasses, Type.
 */
using System;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.CompilerServices;


namespace LiveSyncAPI
{
	/// <summary>
	/// Base for every record accessor: field offsets passed to the helpers are relative to
	/// dataOffset, so one subclass can be pointed at any record in the buffer by changing
	/// DataOffset.
	/// </summary>
	public abstract class ViewAccessor
    {
        /// <summary>
        /// When null, the accessor is detached: Read-style helpers return their default and
        /// Write-style helpers do nothing, so a default-constructed accessor can be used without a
        /// buffer.
        /// </summary>
        protected MemoryMappedViewAccessor pView = null;
        /// <summary>
        /// Byte position of this record inside the view; every helper adds it to the field offset,
        /// e.g. dataOffset 20 plus field offset 8 reads bytes 28 to 31.
        /// </summary>
        protected uint dataOffset = 0;

		public ViewAccessor() { }
		
		/// <summary>
		/// Only stores the view and offset; no bytes are read or written here.
		/// </summary>
		public ViewAccessor (MemoryMappedViewAccessor view, uint ofs)
		{
			pView = view;
			dataOffset = ofs;
		}

		internal uint DataOffset
		{
			get { return dataOffset; } 
			set { dataOffset = value; }
		}

		
		internal MemoryMappedViewAccessor View
		{
			get { return pView; } 
			set { pView = value; }
		}
				
		/// <summary>
		/// Reads a 4-byte unsigned value at dataOffset + ofs, or returns def when there is no view.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected uint Read(uint ofs, uint def = 0)
		{
			return (null != pView) ? pView.ReadUInt32(dataOffset + ofs) : def;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]		
		protected void Write(uint ofs, uint val)
		{
			if (null != pView)
				pView.Write(dataOffset + ofs, val);			
		}

		/// <summary>
		/// The default is a uint that is widened to UInt64, so defaults above uint range cannot be
		/// given here.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]		
		protected UInt64 ReadLong(uint ofs, uint def = 0)
		{
			return (null != pView) ? pView.ReadUInt64(dataOffset + ofs) : def;
		}
				
		[MethodImpl(MethodImplOptions.AggressiveInlining)]		
		protected void WriteLong(uint ofs, UInt64 val)
		{
			if (null != pView)
				pView.Write(dataOffset + ofs, val);			
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]		
		protected float ReadSingle(uint ofs, float def = 0)
		{
			return (null != pView) ? pView.ReadSingle(dataOffset + ofs) : def;
		}
				
		[MethodImpl(MethodImplOptions.AggressiveInlining)]		
		protected void WriteSingle(uint ofs, float val)
		{
			if (null != pView)
				pView.Write(dataOffset + ofs, val);			
		}

		/// <summary>
		/// Reads size UTF-16 chars (2 bytes each) and cuts at the first nul, so a 260-char field
		/// holding "Wall" returns "Wall". With no view the array stays all nul and the result is
		/// empty.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]		
		protected string ReadWString(uint ofs, int size)
		{				
			char[] c = new char[size];
			c[0] = '\0';
			if (null != pView)
				pView.ReadArray(dataOffset + ofs, c, 0, size);
			string s = new string(c);
			int end = s.IndexOf('\0');
            return (end < 0) ? s : s.Substring(0, end);
		}
		
		/// <summary>
		/// Pads val with nul chars to max_size and writes at most max_size chars, so longer strings
		/// are cut and a string of exactly max_size chars is stored with no nul terminator. Any
		/// exception, such as from a null val, is swallowed and nothing is written.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]				
		protected void WriteWString(uint ofs, int max_size, string val)				
		{
            if (null == pView)
				return;
			
			try
			{
				char[] c = val.PadRight(max_size, '\0').ToCharArray();
				pView.WriteArray(dataOffset + ofs, c, 0, Math.Min(c.Count(), max_size));
			}
			catch (Exception) { }			
		}
	}
	
	/// <summary>
	/// Common 20-byte record prefix: five 4-byte fields at offsets 0, 4, 8, 12 and 16, read through
	/// the base helpers.
	/// </summary>
	public class Block : ViewAccessor
	{
		/// <summary>
		/// Data structure 20 bytes
		/// </summary>
		
		public const uint StructSize = 20;

		/// <summary>
		/// Offsets are relative to dataOffset; subclasses begin their own fields at StructSize, 20.
		/// </summary>
		protected enum BlockStructOfs {
				type = 0,
				size = 4,
				blockId = 8,
				status = 12,
				timeStamp = 16,
				StructSize = 20
			};
		
		public Block() {}
		
		/// <summary>
		/// Writes blockId into shared memory at once, so constructing over an existing record with
		/// the default overwrites its BlockId with 0.
		/// </summary>
		public Block (MemoryMappedViewAccessor buf, uint ofs, uint blockId = 0) : base(buf, ofs)
		{
			BlockId = blockId;
		}

		public uint Type
		{
			get { return Read((uint)BlockStructOfs.type); }
			set { Write((uint)BlockStructOfs.type, value); }
		}		
		
		public uint Size
		{
			get { return Read((uint)BlockStructOfs.size); }
			set { Write((uint)BlockStructOfs.size, value); }				
		}
		
		public uint BlockId
		{
			get { return Read((uint)BlockStructOfs.blockId); }
			set { Write((uint)BlockStructOfs.blockId, value); }				
		}

		public uint Status
		{
			get { return Read((uint)BlockStructOfs.status); }
			set { Write((uint)BlockStructOfs.status, value); }				
		}
		
		public uint TimeStamp
		{
			get { return Read((uint)BlockStructOfs.timeStamp); }
			set { Write((uint)BlockStructOfs.timeStamp, value); }				
		}
	}
		
	/// <summary>
	/// Buffer-wide header at offset 0 of the view, starting with the common 20-byte prefix.
	/// </summary>
	public class BlockHeader : Block
	{

    /// <summary>
    /// Data structure 1244 bytes
    /// </summary>

		public const uint StructSize = 1244;
		

		/// <summary>
		/// Worked offsets: version 20, busy 24, bufferSizeInBytes 28, blockSize 32,
		/// capacityInBlocks 36, validBlockCount 40, lastValidBlock 44, serverProcessID 48, guid 52
		/// with 128 bytes, dataTimeStamp 196, lData 200, vData 720, aData 1240, ending at 1244.
		/// </summary>
		protected enum HeaderStructOfs {
				version = (int)Block.StructSize,
				busy = version + 4,
				bufferSizeInBytes = busy  + 4,
				blockSize = bufferSizeInBytes + 4,
				capacityInBlocks = blockSize + 4,
				validBlockCount = capacityInBlocks + 4,
				lastValidBlock = validBlockCount +  4,
				serverProcessID = lastValidBlock + 4,
				guid = serverProcessID + 4,
				reserved_01 = guid + 128, // 180
				reserved_02 = reserved_01 + 4, // 184
				reserved_03 = reserved_02 + 4, // 188
				reserved_04 = reserved_03 + 4, // 192
				dataTimeStamp = reserved_04 + 4,
				lData = dataTimeStamp + 4,
				vData = lData + (260 * 2),
				aData = vData + (260 * 2),
				StructSize = aData + 4
			};
	
		/// <summary>
		/// Fixed at offset 0 and writes BlockId 0 into the header on construction.
		/// </summary>
		public BlockHeader(MemoryMappedViewAccessor buf) : base(buf, 0, 0) {}

		public uint Version
		{
			get { return Read((uint)HeaderStructOfs.version); }
			set { Write((uint)HeaderStructOfs.version, value); }				
		}
			
		public uint Busy
		{
			get { return Read((uint)HeaderStructOfs.busy); }
			set { Write((uint)HeaderStructOfs.busy, value); }				
		}

		/// <summary>
		/// Writes id into Busy only while Busy is 0, in one atomic step on the shared memory, so
		/// two processes cannot both take it.
		/// </summary>
		public unsafe bool TrySetBusy(uint id)
		{
			byte* p = null;
			// Pins the view and gets its base pointer; the pointer must be released in the finally
			// block or the handle stays pinned.
			pView.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
			try
			{
				// PointerOffset is added because the acquired pointer may point before the first
				// byte of the view; dataOffset is 0 for the header, so busy lands at byte 24.
				int* busy = (int*)(p + pView.PointerOffset + dataOffset + (uint)HeaderStructOfs.busy);
				// CompareExchange returns the value that was there before; only a previous value
				// of 0 means this call stored id.
				return Interlocked.CompareExchange(ref *busy, (int)id, 0) == 0;
			}
			finally
			{
				pView.SafeMemoryMappedViewHandle.ReleasePointer();
			}
		}

		public uint BufferSizeInBytes
		{
			get { return Read((uint)HeaderStructOfs.bufferSizeInBytes); }
			set { Write((uint)HeaderStructOfs.bufferSizeInBytes, value); }				
		}
		
		public uint BlockSize
		{
			get { return Read((uint)HeaderStructOfs.blockSize); }
			set { Write((uint)HeaderStructOfs.blockSize, value); }				
		}
		
		public uint CapacityInBlocks // nb of Blocks max
		{
			get { return Read((uint)HeaderStructOfs.capacityInBlocks); }
			set { Write((uint)HeaderStructOfs.capacityInBlocks, value); }				
		}
		
		public uint ValidBlockCount // Nb of valid blocks
		{
			get { return Read((uint)HeaderStructOfs.validBlockCount); }
			set { Write((uint)HeaderStructOfs.validBlockCount, value); }				
		}
		
		public uint LastValidBlock
		{
			get { return Read((uint)HeaderStructOfs.lastValidBlock); }
			set { Write((uint)HeaderStructOfs.lastValidBlock, value); }				
		}
		
		public uint ServerProcessID
		{
			get { return Read((uint)HeaderStructOfs.serverProcessID); }
			set { Write((uint)HeaderStructOfs.serverProcessID, value); }				
		}
		
		/// <summary>
		/// Stored as UTF-16 chars in the 128-byte area at offset 52, cut at the first nul on read.
		/// </summary>
		public string Guid
		{
			get { return ReadWString((uint)HeaderStructOfs.guid, LiveConnection.GUID_SIZE); }
			set { WriteWString((uint)HeaderStructOfs.guid, LiveConnection.GUID_SIZE, value); }
		}			

		public UInt32 DataTimeStamp		
		{		
			get { return Read((uint)HeaderStructOfs.dataTimeStamp); }
			set { Write((uint)HeaderStructOfs.dataTimeStamp, value); }				
		}

		/// <summary>
		/// Holds 260 UTF-16 chars, 520 bytes, at offset 200; VData uses the same size at offset
		/// 720.
		/// </summary>
		public string LData
		{
			get { return ReadWString((uint)HeaderStructOfs.lData, 260); }
			set { WriteWString((uint)HeaderStructOfs.lData, 260, value); }
		}

		public string VData
		{
			get { return ReadWString((uint)HeaderStructOfs.vData, 260); }
			set { WriteWString((uint)HeaderStructOfs.vData, 260, value); }
		}	
		
		public UInt32 AData
		{		
			get { return Read((uint)HeaderStructOfs.aData); }
			set { Write((uint)HeaderStructOfs.aData, value); }				
		}
		
		/// <summary>
		/// Reads the first 4 bytes of the string area as a number, so it is true when the first two
		/// chars are not both nul; any non-empty LData counts.
		/// </summary>
		public bool IsValidL
		{
			get { return (Read((uint)HeaderStructOfs.lData) != 0); }
		}
		
		public bool IsValidV
		{
			get { return (Read((uint)HeaderStructOfs.vData) != 0); }
		}
	}	
	
				
    /// <summary>
    /// Surface record: material scalars, texture paths with buffer ids and sizes, and geometry
    /// buffer fields, placed after the 20-byte prefix.
    /// </summary>
    public class BlockSurface : Block
	{		
		/// <summary>
		/// Name and lorderoLibraryId are UTF-16, taking 520 and 256 bytes. Derived offsets:
		/// surfaceType 544, color 804, colorTexturePath 860, normalTexturePath 1392, geometrySize
		/// 1928. The layout ends at 1932, as StructSize says.
		/// </summary>
		protected enum BlockSurfaceStructOfs {
				materialTimeStamp = (int)Block.StructSize,
				name = materialTimeStamp + 4,
				surfaceType = name + (LiveConnection.MAX_PATH * 2),
				lorderoLibraryId = surfaceType + 4,
				color =  lorderoLibraryId + (LiveConnection.LIBRARY_ID_SIZE * 2),
				colorization = color + 4,
				gloss = colorization + 4,
				reflectivity = gloss + 4,
				relief = reflectivity + 4,
				opacity = relief + 4,
				emissive = opacity + 4,
				saturation = emissive + 4,
				specular = saturation + 4,
				reserved_01 = specular + 4,
				reserved_02 = reserved_01 + 4,
				reserved_03 = reserved_02 + 4,
				reserved_04 = reserved_03 + 4,
				colorTextureTimeStamp = reserved_04 + 4,
				colorTexturePath = colorTextureTimeStamp + 4,
				colorTextureBufferId = colorTexturePath + (LiveConnection.MAX_PATH * 2),
				colorTextureBufferSize = colorTextureBufferId + 4,
				normalTextureTimeStamp = colorTextureBufferSize + 4,
				normalTexturePath = normalTextureTimeStamp + 4,
				normalTextureBufferId = normalTexturePath + (LiveConnection.MAX_PATH * 2),
				normalTextureBufferSize = normalTextureBufferId + 4,
				geometryTimeStamp = normalTextureBufferSize + 4,
				geometryBufferId = geometryTimeStamp + 4,
				geometrySize = geometryBufferId + 4,
				StructSize = geometrySize + 4
			};

		/// <summary>
		/// Data structure 1932 bytes
		/// </summary>
		
		public const uint StructSize = 1932;
		

		public BlockSurface() {}

		/// <summary>
		/// Also writes Type into shared memory on construction, tagging the record as a surface.
		/// </summary>
		public BlockSurface(MemoryMappedViewAccessor buf, uint ofs, uint blockId = 0) : base(buf, ofs, blockId)
		{
			Type = (uint)BlockType.surface;
		}
		
		//MATERIAL DATA
		public uint MaterialTimeStamp
		{
			get { return Read((uint)BlockSurfaceStructOfs.materialTimeStamp); }
			set { Write((uint)BlockSurfaceStructOfs.materialTimeStamp, value); }
		}
		
		public string Name
		{
			get { return ReadWString((uint)BlockSurfaceStructOfs.name, LiveConnection.MAX_PATH); }
			set { WriteWString((uint)BlockSurfaceStructOfs.name, LiveConnection.MAX_PATH, value); }
		}
		
		public uint SurfaceType
		{
			get { return Read((uint)BlockSurfaceStructOfs.surfaceType); }
			set { Write((uint)BlockSurfaceStructOfs.surfaceType, value); }
		}

		public string LorderoLibraryId
		{
			get { return ReadWString((uint)BlockSurfaceStructOfs.lorderoLibraryId, LiveConnection.LIBRARY_ID_SIZE); }
			set { WriteWString((uint)BlockSurfaceStructOfs.lorderoLibraryId, LiveConnection.LIBRARY_ID_SIZE, value); }
		}

		public uint Color
		{
			get { return Read((uint)BlockSurfaceStructOfs.color); }
			set { Write((uint)BlockSurfaceStructOfs.color, value); }
		}

		public float Colorization
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.colorization); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.colorization, value); }
		}
		
		public float Gloss
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.gloss); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.gloss, value); }
		}
		
		public float Reflectivity
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.reflectivity); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.reflectivity, value); }
		}
		
		public float Relief
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.relief); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.relief, value); }
		}
		
		public float Opacity
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.opacity); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.opacity, value); }
		}

		public float Emissive
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.emissive); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.emissive, value); }
		}
				
		public float Saturation
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.saturation); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.saturation, value); }
		}

		public float Specular
		{
			get { return ReadSingle((uint)BlockSurfaceStructOfs.specular); }
			set { WriteSingle((uint)BlockSurfaceStructOfs.specular, value); }
		}

		public uint ColorTextureTimeStamp
		{
			get { return Read((uint)BlockSurfaceStructOfs.colorTextureTimeStamp); }
			set { Write((uint)BlockSurfaceStructOfs.colorTextureTimeStamp, value); }
		}
		
		public string ColorTexturePath
		{
			get { return ReadWString((uint)BlockSurfaceStructOfs.colorTexturePath, LiveConnection.MAX_PATH); }
			set { WriteWString((uint)BlockSurfaceStructOfs.colorTexturePath, LiveConnection.MAX_PATH, value); }
		}
		
		public uint ColorTextureBufferId
		{
			get { return Read((uint)BlockSurfaceStructOfs.colorTextureBufferId); }
			set { Write((uint)BlockSurfaceStructOfs.colorTextureBufferId, value); }
		}
		
		public uint ColorTextureBufferSize
		{
			get { return Read((uint)BlockSurfaceStructOfs.colorTextureBufferSize); }
			set { Write((uint)BlockSurfaceStructOfs.colorTextureBufferSize, value); }
		}
		
		public uint NormalTextureTimeStamp
		{
			get { return Read((uint)BlockSurfaceStructOfs.normalTextureTimeStamp); }
			set { Write((uint)BlockSurfaceStructOfs.normalTextureTimeStamp, value); }
		}
		
		public string NormalTexturePath
		{
			get { return ReadWString((uint)BlockSurfaceStructOfs.normalTexturePath, LiveConnection.MAX_PATH); }
			set { WriteWString((uint)BlockSurfaceStructOfs.normalTexturePath, LiveConnection.MAX_PATH, value); }
		}
		
		public uint NormalTextureBufferId
		{
			get { return Read((uint)BlockSurfaceStructOfs.normalTextureBufferId); }
			set { Write((uint)BlockSurfaceStructOfs.normalTextureBufferId, value); }
		}
		
		public uint NormalTextureBufferSize
		{
			get { return Read((uint)BlockSurfaceStructOfs.normalTextureBufferSize); }
			set { Write((uint)BlockSurfaceStructOfs.normalTextureBufferSize, value); }
		}

		public uint GeometryTimeStamp
		{
			get { return Read((uint)BlockSurfaceStructOfs.geometryTimeStamp); }
			set { Write((uint)BlockSurfaceStructOfs.geometryTimeStamp, value); }
		}
		
		public uint GeometryBufferId
		{
			get { return Read((uint)BlockSurfaceStructOfs.geometryBufferId); }
			set { Write((uint)BlockSurfaceStructOfs.geometryBufferId, value); }
		}
		
		public uint GeometrySize
		{
			get { return Read((uint)BlockSurfaceStructOfs.geometrySize); }
			set { Write((uint)BlockSurfaceStructOfs.geometrySize, value); }
		}
	}
	
	/// <summary>
	/// Camera record; with Name taking 520 bytes as in BlockSurface, the offsets run syncEnabled
	/// 20, lookAt 24, name 88, type 608, fov 612, pos 616, dir 628, up 640, near 652, far 656,
	/// width 660, height 664, ending at the stated 668.
	/// </summary>
	public class BlockView : Block
	{
    /// <summary>
    /// Data structure 668 bytes
    /// </summary>
    ///
	
		protected enum BlockViewStructOfs {
				syncEnabled = (int)Block.StructSize,
				lookAt = syncEnabled + 4,
				name = lookAt + (16*4),
				type = name + (LiveConnection.MAX_PATH*2),
				fov = type + 4,
				pos = fov + 4,
				dir = pos + (3*4),
				up = dir + (3*4),
				near = up + (3*4),
				far = near + 4,
				width = far + 4,
				height = width + 4,
				StructSize = height + 4
			};

		public const uint StructSize = 668;

		public BlockView() {}

		/// <summary>
		/// Writes both BlockId and Type into shared memory on construction.
		/// </summary>
		public BlockView(MemoryMappedViewAccessor buf, uint ofs, uint blockId = 0) : base(buf, ofs, blockId)
		{
			Type = (uint)BlockType.viewSync;
		}				
		
		public uint SyncEnabled
		{
			get { return Read((uint)BlockViewStructOfs.syncEnabled); }
			set { Write((uint)BlockViewStructOfs.syncEnabled, value); }
		}
		
		/// <summary>
		/// A 16-float matrix, 64 bytes; the getter returns a new copy, so changing the returned
		/// array does not change shared memory until it is assigned back.
		/// </summary>
		public Single[] LookAt
		{
			get
			{
				Single[] a = new Single[16];
				if (null != pView)
					pView.ReadArray(dataOffset + (uint)BlockViewStructOfs.lookAt, a, 0, a.Count());
				return a;
			}
			set
			{
				// Writes every element of value, with no length clamp.
				if(null != pView)
					pView.WriteArray(dataOffset + (uint)BlockViewStructOfs.lookAt, value, 0, value.Count());
			}
		}

		public string Name
		{
			get { return ReadWString((uint)BlockViewStructOfs.name, LiveConnection.MAX_PATH); }
			set { WriteWString((uint)BlockViewStructOfs.name, LiveConnection.MAX_PATH, value); }
		}

		public CameraType CameraType
		{
			get { return (CameraType)Read((uint)BlockViewStructOfs.type); }
			set { Write((uint)BlockViewStructOfs.type, (uint)value); }
		}

		public float Fov
		{
			get { return ReadSingle((uint)BlockViewStructOfs.fov); }
			set { WriteSingle((uint)BlockViewStructOfs.fov, value); }
		}

		/// <summary>
		/// Three floats; the setter writes at most 3, so a 2-element array updates x and y and
		/// leaves z as it was.
		/// </summary>
		public Single[] Pos
		{
			get
			{
				Single[] a = new Single[3];
				if (null != pView)
					pView.ReadArray(dataOffset + (uint)BlockViewStructOfs.pos, a, 0, a.Count());
				return a;
			}
			set
			{
				if (null != pView)
					pView.WriteArray(dataOffset + (uint)BlockViewStructOfs.pos, value, 0, Math.Min(value.Count(), 3));
			}
		}

		public Single[] Dir
		{
			get
			{
				Single[] a = new Single[3];
				if (null != pView)
					pView.ReadArray(dataOffset + (uint)BlockViewStructOfs.dir, a, 0, a.Count());
				return a;
			}
			set
			{
				if (null != pView)
					pView.WriteArray(dataOffset + (uint)BlockViewStructOfs.dir, value, 0, Math.Min(value.Count(), 3));
			}
		}


		public Single[] Up
		{
			 get
			{
				Single[] a = new Single[3];
				if (null != pView)
					pView.ReadArray(dataOffset + (uint)BlockViewStructOfs.up, a, 0, a.Count());
				return a;
			}
			set
		  	{
				if (null != pView)
					pView.WriteArray(dataOffset + (uint)BlockViewStructOfs.up, value, 0, Math.Min(value.Count(), 3));
			}
		}

		public float Near
		{
			get { return ReadSingle((uint)BlockViewStructOfs.near); }
			set { WriteSingle((uint)BlockViewStructOfs.near, value); }
		}

		public float Far
		{
			get { return ReadSingle((uint)BlockViewStructOfs.far); }
			set { WriteSingle((uint)BlockViewStructOfs.far, value); }
		}

		public float Width
		{
			get { return ReadSingle((uint)BlockViewStructOfs.width); }
			set { WriteSingle((uint)BlockViewStructOfs.width, value); }
		}

		public float Height
		{
			get { return ReadSingle((uint)BlockViewStructOfs.height); }
			set { WriteSingle((uint)BlockViewStructOfs.height, value); }
		}
		

    }
	
    /// <summary>
    /// Record after the 20-byte prefix that points at a JSON payload by buffer id (offset 20) and
    /// size (offset 24).
    /// </summary>
    public class BlockStats : Block
	{
		protected enum BlockStatsStructOfs {
				jsonBufferId = (int)Block.StructSize,
				jsonBufferSize = jsonBufferId + 4,
				StructSize = jsonBufferSize + 4
			};

		/// <summary>
		/// Data structure 28 bytes
		/// </summary>
		///
		
		public const uint StructSize = 28;

		public BlockStats() {}

		public BlockStats(MemoryMappedViewAccessor buf, uint ofs, uint blockId = 0)
			: base(buf, ofs, blockId)
		{
			Type = (uint)BlockType.stats;
		}

		public uint JsonBufferId
		{
			get { return Read((uint)BlockStatsStructOfs.jsonBufferId); }
			set { Write((uint)BlockStatsStructOfs.jsonBufferId, value); }
		}

		public uint JsonBufferSize
		{
			get { return Read((uint)BlockStatsStructOfs.jsonBufferSize); }
			set { Write((uint)BlockStatsStructOfs.jsonBufferSize, value); }
		}
	}
		
	/// <summary>
	/// Geometry buffer: a 12-byte header of point, index and UV-set counts, then points, normals,
	/// UVs and indices packed as 4-byte values.
	/// </summary>
	public class Geometry : ViewAccessor
	{
		public const int headerSizeinDWORD = 3; // header size
		
		
		
		protected enum GeometryStructOfs {
				pointCount = 0,
				indexCount = pointCount + 4,
				uvSetCount = indexCount + 4
			};
				
		/// <summary>
		/// Cached copies of the header counts; the Set* methods and parts of the Get* methods use
		/// these caches, so Init or the count setters must run before arrays are written.
		/// </summary>
		protected uint			pointCount = 0;
		protected uint			indexCount = 0;
		protected uint			uvSetCount = 0;

		/// <summary>
		/// Byte position of the first array value, just past the three-count header.
		/// </summary>
		protected long          dataPos = 0;

		public Geometry() {}

		public Geometry (MemoryMappedViewAccessor view) : base(view, 0)
		{
			// With view offset 0 this gives 12, since the header is three 4-byte values.
			dataPos = dataOffset + sizeof(uint) * headerSizeinDWORD;				
		}

		/// <summary>
		/// Loads all three caches from the header; needed before Set* calls on a buffer whose
		/// counts were written by another process.
		/// </summary>
		public void 			Init() 
		{
			pointCount = Read((uint)GeometryStructOfs.pointCount);
			indexCount = Read((uint)GeometryStructOfs.indexCount);				
			uvSetCount = Read((uint)GeometryStructOfs.uvSetCount);
		}
		
		public uint PointCount
		{
			// Refreshes the cache from memory on every read, so Get* calls that use PointCount see
			// current counts.
			get 
			{
				pointCount = Read((uint)GeometryStructOfs.pointCount);
				return pointCount;
			}
			set 
			{
				pointCount = value; 				
				Write((uint)GeometryStructOfs.pointCount, value);
			}
		}
		
		public uint IndexCount
		{
			get 
			{
				indexCount = Read((uint)GeometryStructOfs.indexCount);
				return indexCount;
			}
			set 
			{
				indexCount = value; 				
				Write((uint)GeometryStructOfs.indexCount, value);
			}				
		}
		
		public uint UvSetCount
		{
			get 
			{
				uvSetCount = Read((uint)GeometryStructOfs.uvSetCount);
				return uvSetCount;
			}
			set 
			{
				uvSetCount = value; 
				Write((uint)GeometryStructOfs.uvSetCount, value);
			}				
		}
		
		/// <summary>
		/// offset is counted in floats, not bytes; offset 3 starts writing at the second point.
		/// </summary>
		public void SetPoints(float[] points, int offset = 0)
		{
			long pos = dataPos + 4 * offset;                  
			if (null != pView)
				pView.WriteArray(pos, points, 0, points.Count());
		}
		
		public float[] GetPoints(int offset = 0)
		{
			// The length is computed from the freshly read PointCount, which also refreshes the
			// pointCount cache used by the methods that follow.
			float[] points = new float[3 * PointCount - offset];
			long pos = dataPos + 4 * offset;
			if (null != pView)
				pView.ReadArray(pos, points, 0, points.Count());			
			return points;
		}
		
		public void SetNormals(float[] normals, int offset = 0)
		{
			// Normals follow the 3 * pointCount point floats; with pointCount 4 they start at byte
			// 12 + 48 = 60. Uses the cached count.
			long pos = dataPos + 4 * (3 * pointCount) + offset * 4;
			if (null != pView)
				pView.WriteArray(pos, normals, 0, normals.Count());
		}
		
		public float[] GetNormals(int offset = 0)
		{
			float[] normals = new float[3 * PointCount - offset];
			long pos = dataPos + 4 * (3 * pointCount) + 4 * offset;
			if (null != pView)
				pView.ReadArray(pos, normals, 0, normals.Count());			
			return normals;
		}

		public void SetUvs(float[] uvs, int offset = 0)
		{
			// UVs follow points and normals, 6 floats per point; with pointCount 4 they start at
			// byte 12 + 96 = 108.
			long pos = dataPos + 4 * (pointCount * 6) + offset * 4;
			if (null != pView)
				pView.WriteArray(pos, uvs, 0, uvs.Count());
		}
			
		public float[] GetUvs(int offset = 0)
		{
			// Reads 2 floats per point, the size of one UV set.
			float[] uvs = new float[2 * PointCount - offset];
			long pos = dataPos + 4 * (pointCount * 6) +  offset * 4;
			if (null != pView)
				pView.ReadArray(pos, uvs, 0, uvs.Count());			
			return uvs;
		}		
		
		public void SetIndices(int[] indices, int offset = 0)
		{
			// Indices follow points, normals and every UV set; with pointCount 4 and uvSetCount 1
			// that is 4 * 8 = 32 floats, so they start at byte 12 + 128 = 140. Uses the cached
			// pointCount and uvSetCount.
			long pos = dataPos + 4 * (pointCount * (6 + uvSetCount * 2)) + offset * 4;
			if (null != pView)
				pView.WriteArray(pos, indices, 0, indices.Count());
		}
		
		public int[] GetIndices(int offset = 0)
		{
			// Only IndexCount is refreshed here; the position still uses the cached pointCount and
			// uvSetCount.
			int[] indices = new int[IndexCount - offset];
			long pos = dataPos + 4 * (pointCount * (6 + uvSetCount * 2)) + offset * 4;
			if (null != pView)
				pView.ReadArray(pos, indices, 0, indices.Count());			
			return indices;
		}
		
	}
		
	/// <summary>
	/// Managed camera value with the same fields as BlockView, compared by value rather than by
	/// reference.
	/// </summary>
	public class Camera
	{
		public float[] lookAt;
		
		public CameraType type;
		public string name = String.Empty;
		public float fov;
		public float[] pos;
		public float[] dir;
		public float[] up;
		public float near;
		public float far;
		public float width;
		public float height;

		public Camera() { }

        /// <summary>
        /// Compares scalar fields first, then array nullness, then array contents, returning false
        /// at the first difference.
        /// </summary>
        public override bool Equals(object obj)
        {
			Camera other = obj as Camera;

			if (null == other)
				return(false);

			if(type != other.type)			
				return(false);
		
			if(name != other.name)			
				return(false);
		
			// Float fields use !=, so a camera holding NaN in any of them is not equal even to an
			// identical copy.
			if(fov != other.fov)			
				return(false);
			
			if(near != other.near)			
				return(false);
					
			if(far != other.far)			
				return(false);
		
			if(width != other.width)			
				return(false);
		
			if(height != other.height)			
				return(false);

			// Both arrays must be null or both present before their contents are compared, which
			// keeps SequenceEqual from receiving a null argument.
			if((lookAt == null) != (other.lookAt == null))
				return(false);

			if ((pos == null) != (other.pos == null))
				return (false);
		
			if ((dir == null) != (other.dir == null))
				return (false);
		
			if ((up == null) != (other.up == null))
				return (false);

			// SequenceEqual also requires equal lengths, so a 3-element and a 4-element array
			// differ.
			if(lookAt != null && !lookAt.SequenceEqual(other.lookAt))
				return(false);

			if (pos != null && !pos.SequenceEqual(other.pos)) 
				return (false);

			if (dir != null && !dir.SequenceEqual(other.dir)) 
				return (false);

			if (up != null && !up.SequenceEqual(other.up)) 
				return (false);
	
			return(true);
		}

        public override int GetHashCode()
        {
            // From the scalar fields that Equals compares, so equal cameras share a hash.
            return (type, name, fov, near, far, width, height).GetHashCode();
        }

        		
	}

}
