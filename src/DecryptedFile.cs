/*
 * Holds one attachment returned by decryption: its name, type string and bytes.
 */
namespace CalviVik
{
    public class DecryptedFile
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public byte[] Data { get; set; }
    }
}
