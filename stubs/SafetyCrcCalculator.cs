// Replacement for another component of the same maker (not available): the CRC-32 used for the
// manifests' signatures, handed on to the Crc32.NET package.
using Force.Crc32;

namespace PELTELOR.ElreVia.SafetyUtilities.SK1.Checksums
{
	public class SafetyCrcCalculator
	{
		/// <summary>
		/// CRC-32 of the data, continued from the given start value.
		/// </summary>
		public uint CalculateEther32Crc(uint startValue, byte[] data)
		{
			return Crc32Algorithm.Append(startValue, data);
		}
	}
}
