/*
 * Builds a command packet: Build returns the 0x40 header, the constructor's command byte, then
 * every byte passed to AddParameter or AddParameters, in call order.
 */
using System.Collections.Generic;
using System.Linq;

namespace GARSAVIA.ZENLETOR.handy
{
    public class BLECommandBuilder
    {
        public BLECommandBuilder(byte command)
        {
            this.command = command;
            this.parameterList = new List<byte>();
        }

        private byte header = 0x40;
        private byte command;
        private List<byte> parameterList;

        public void AddParameter(byte param)
        {
            this.AddParameters(new byte[] { param });
        }

        public void AddParameters(byte[] param)
        {
            this.parameterList.AddRange(param);
        }

        /// <summary>
        /// Example: command 0x12, then AddParameter(0x01), then AddParameters({0x02, 0x03}) gives
        /// {0x40, 0x12, 0x01, 0x02, 0x03}; the list is not cleared by Build.
        /// </summary>
        public byte[] Build()
        {
            List<byte> mergedList = new List<byte>() { this.header, this.command };
            mergedList.AddRange(this.parameterList);
            return mergedList.ToArray();
        }
    }
}
