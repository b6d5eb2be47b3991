namespace Galroza.Updater
{
    /// <summary>
    /// An immutable value that pairs a download's expected byte length and checksum with a validity
    /// flag. Invalid uses length -1 and an empty checksum.
    /// </summary>
    public struct LengthAndChecksumDetails
    {
        public LengthAndChecksumDetails(bool valid, long length, string checksum)
        {
            Length = length;
            Checksum = checksum;
            Valid = valid;
        }

        public long Length { get; }
        public string Checksum { get; }
        public bool Valid { get; }
        public static LengthAndChecksumDetails Invalid { get; } = new LengthAndChecksumDetails(false, -1, string.Empty);
    }
}
