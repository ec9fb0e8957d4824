namespace ICSharpCode.SharpZipLib.Checksums
{
    /// <summary>
    /// Interface to compute a data checksum (Adler32 implements it).
    /// </summary>
    public interface IChecksum
    {
        /// <summary>
        /// Checksum of all bytes passed to Update since the last Reset.
        /// </summary>
        long Value
        {
            get;
        }

        void Reset();

        void Update(int bval);

        void Update(byte[] buffer);

        void Update(byte[] buf, int off, int len);
    }
}
