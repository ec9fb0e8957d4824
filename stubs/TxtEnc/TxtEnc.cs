// Stand-in for TxtEnc, the outside text-encoding detector the gateway was built against (not to be had).
// Detection is handed on to the NuGet package UTF.Unknown.
using System.Text;
using UtfUnknown;

public class TxtEnc
{
	public bool CodeBreak;
	public int MaxRead;
	string _codec = "utf-8";

	public string Codec { get { return _codec; } }

	public void SetByteArray(ref byte[] data)
	{
		_codec = Detect(data).WebName;
	}

	public static string AutoConvert(byte[] data)
	{
		return Detect(data).GetString(data);
	}

	static Encoding Detect(byte[] data)
	{
		DetectionResult result = CharsetDetector.DetectFromBytes(data);
		if (result.Detected == null || result.Detected.Encoding == null)
		{
			return Encoding.UTF8;
		}
		return result.Detected.Encoding;
	}
}
