namespace LiveSyncAPI
{
	/// <summary>
	/// Type tag of the header block (block 0); data blocks may not use it.
	/// </summary>
	public enum HeaderValue : uint
	{
		TYPE = 0x44414548		// "HEAD"
	}

	/// <summary>
	/// Type tags of the data blocks, as the block constructors write them.
	/// </summary>
	public enum BlockType : uint
	{
		surface = 0x43465253,	// "SRFC"
		viewSync = 0x57454956,	// "VIEW"
		stats = 0x54415453		// "STAT"
	}

	public enum CameraType : uint
	{
		orthographic = 1,
		perspective = 2
	}

	/// <summary>
	/// How SendStats writes a value: a number as it is, anything else as a quoted string.
	/// </summary>
	public enum JsonDataType
	{
		String = 0,
		Integer = 1
	}
}
