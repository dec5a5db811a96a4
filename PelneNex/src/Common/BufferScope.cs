using System.Buffers;

namespace PelneNex.Common
{
	/// <param name="length">If known, element count to rent from array pool.</param>
	public sealed class BufferScope(double length = 0) : IDisposable
	{
		/// <summary>
		/// Buffer of bytes, which may be <see cref="Rent(double)"/> from array pool for temporary byte-level work.
		/// </summary>
		public byte[] Buffer = length <= 0 ? [] : ArrayPool<byte>.Shared.Rent(checked((int)length));

		/// <summary>
		/// Rent new buffer from array pool. Prior rental is not automatically reclaimed.
		/// </summary>
		public byte[] Rent(double length)
			=> Buffer = ArrayPool<byte>.Shared.Rent(checked((int)length));

		/// <summary>
		/// Returns rented buffer to array pool.
		/// </summary>
		public void Dispose()
		{
			// Only a non-empty buffer came from the pool, so the empty default is never returned;
			// an earlier rental replaced by Rent is not returned here.
			if (Buffer.Length > 0) ArrayPool<byte>.Shared.Return(Buffer);
		}
	}
}
