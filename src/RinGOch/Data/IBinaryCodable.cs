/*
 * Declares a contract for types that write themselves into a stream.
 */
using System.IO;

namespace RinGOch {
	public interface IBinaryCodable {
		void Serialize(Stream strm);
	}
}
