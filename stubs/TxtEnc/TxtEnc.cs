// Stand-in for TxtEnc, the outside text-encoding detector the gateway was built against (not to be had).
// Valid UTF-8 (ASCII included) is UTF-8; other bytes are Shift_JIS or EUC-JP, told apart by the NuGet
// package UTF.Unknown.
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
		try
		{
			new UTF8Encoding(false, true).GetString(data);
			return Encoding.UTF8;
		}
		catch (DecoderFallbackException)
		{
		}
		DetectionResult result = CharsetDetector.DetectFromBytes(data);
		if (result.Detected != null && result.Detected.EncodingName == "euc-jp")
		{
			return Encoding.GetEncoding("euc-jp");
		}
		return Encoding.GetEncoding("shift_jis");
	}
}
