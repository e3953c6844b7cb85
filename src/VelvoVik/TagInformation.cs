namespace GARSAVIA.ZENLETOR.handy
{
    using System;
    using System.Text;

    /// <summary>
    /// tag information.
    /// </summary>
    public class TagInformation
    {
        /// <summary>Tag PC bit.(PC bit)</summary>
        public string Pcbit{ get; private set; }

        /// <summary>Tag information acquired.(EPC)</summary>
        public string Epc{ get; private set; }

        /// <summary>Received signal strength indication</summary>
        public int Rssi{ get; private set; }

        /// <summary>Contruct Date.</summary>
        public DateTimeOffset ReadDate{ get; private set; }

        /// <summary>
        /// <c>TagInformation</c> of the constructor.
        /// Stores information about the tag in the compound data.
        /// </summary>
        /// <param name="pcbit">PC bit.(16bit)</param>
        /// <param name="epc">Tag ID.</param>
        /// <param name="rssi">Received signal strength indication.</param>
        /// <param name="readDate">Acquisition date and time.</param>
        public TagInformation(string pcbit, string epc, int rssi, DateTimeOffset readDate)
        {
            Pcbit = pcbit;
            Epc = epc;
            Rssi = rssi;
            ReadDate = readDate;
        }

        /// <summary>
        /// Generate a character string of tag information.
        /// </summary>
        /// <returns>Tag information string.</returns>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Pcbit=" + Pcbit);
            stringBuilder.Append(", Epc=" + Epc);
            stringBuilder.Append(", Rssi=" + Rssi);
            stringBuilder.Append(", ReadDate=" + ReadDate);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Generate a <c>TagInformation</c> of the instance for data in the tags.
        /// </summary>
        /// <param name="tagData">Data read from the tag.</param>
        /// <param name="rssi">Received signal strength indication.</param>
        /// <returns>TagInformation.</returns>
        public static TagInformation ValueOf(byte[] tagData, int rssi)
        {
            var pcbit = BitConverter.ToString(new byte[] { tagData[0], tagData[1] }).Replace("-", string.Empty);
            var epcLength = tagData.Length - 2;
            var epc = BitConverter.ToString(tagData, 2, epcLength).Replace("-", string.Empty);
            DateTimeOffset readDate = DateTimeOffset.Now;
            return new TagInformation(pcbit, epc, rssi, readDate);
        }
    }
}
