namespace EVRAFEN
{
    /// <summary>
    /// One record of an Intel HEX file. The fields are meaningful only after ParseFromString has
    /// returned true.
    /// </summary>
    class IntelHexLine
    {
        public byte byteCount;
        public ushort address;
        public byte recordType;
        public byte[] data;
        public byte checkSum;

        /// <summary>
        /// constructor for the IntelHexLine class
        /// </summary>
        public IntelHexLine()
        {
            byteCount = 0;
            address = 0;
            recordType = 0;
            data = null;
            checkSum = 0;
        }

        /// <summary>
        /// destructor for the IntelHexLine class
        /// </summary>
        ~IntelHexLine()
        {
        }

        /// <summary>
        /// extracts the fields from a string, and if the string is in the
        /// correct format, places the fields in the class members and returns true
        /// </summary>
        /// <param name="line">the string to parse</param>
        /// <returns>true if the string is a valid IntelHex data line</returns>
        public bool ParseFromString(string line)
        {
            // a line holds ':', the byte count, address, record type and checksum, and two digits for each data byte
            if (string.IsNullOrEmpty(line) || line[0] != ':' || line.Length < 11
                || int.TryParse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out int declaredCount) && line.Length < 11 + declaredCount * 2)
            {
                // Clear every field so a rejected line leaves no values from an earlier parse.
                byteCount = 0;
                address = 0;
                recordType = 0;
                data = null;
                checkSum = 0;
                return false;
            }
            // Reading starts after ':'. The length check guarantees every Substring stays in
            // range, e.g. a count of hex 10 (16 bytes) needs at least 11 + 32 = 43 characters.
            int pos = 1;

            string s = line.Substring(pos, 2);
            pos += 2;
            // A pair that is not hex becomes 0 instead of rejecting the line.
            if (!byte.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out byteCount))
                byteCount = 0;

            // assemble the address out of values that are swapped
            s = line.Substring(pos, 2);
            pos += 2;
            ushort highAddress;
            if (!ushort.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out highAddress))
                highAddress = 0;

            s = line.Substring(pos, 2);
            pos += 2;
            ushort lowAddress;
            if (!ushort.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out lowAddress))
                lowAddress = 0;
            // The first pair is the high byte, so "12" then "34" gives 0x1234.
            address = (ushort)((highAddress << 8) | lowAddress);

            s = line.Substring(pos, 2);
            pos += 2;
            if (!byte.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out recordType))
                recordType = 0;

            // A zero count leaves data null, not an empty array, so callers must check for null.
            if (byteCount > 0)
            {
                data = new byte[byteCount];
                for (int i = 0; i < byteCount; i++)
                {
                    s = line.Substring(pos, 2);
                    pos += 2;
                    if (!byte.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out data[i]))
                        data[i] = 0;
                }
            }
            else
                data = null;

            s = line.Substring(pos, 2);
            pos += 2;
            if (!byte.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out checkSum))
                checkSum = 0;

            return true;
        }
    }
}
