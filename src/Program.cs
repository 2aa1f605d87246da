using System;
using System.IO;
using System.Linq;

namespace EVRAFEN
{
    /// <summary>
    /// Start of the program: reads the version and product id of the product on a serial port,
    /// and programs an Intel HEX file into it
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Entry point: EVRAFEN &lt;port&gt; &lt;baudrate&gt; [file.hex]
        /// </summary>
        /// <param name="args">Port name, baud rate and an optional Intel HEX file</param>
        /// <returns>0 when the product answered, 1 otherwise</returns>
        internal static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("EVRAFEN <port> <baudrate> [file.hex]");
                return 1;
            }
            if (args.Length > 2 && !File.Exists(args[2]))
            {
                Console.WriteLine("File not found: " + args[2]);
                return 1;
            }
            // Every record line is checked before the port is opened, so a cut-short record stops
            // the run before any flash is written. Lines not starting with a colon are not
            // checked.
            if (args.Length > 2 && File.ReadLines(args[2]).Any(text => text.StartsWith(":") && !new IntelHexLine().ParseFromString(text)))
            {
                Console.WriteLine("Line cut short in " + args[2]);
                return 1;
            }

            Product product = new Product();
            if (!product.Open(args[0], int.Parse(args[1])))
            {
                return 1;
            }

            string version;
            UInt16 productId;
            // The file is programmed only after both the version and the product id have been
            // answered.
            if (product.Get_Version(out version))
            {
                Console.WriteLine("Version: " + version);
                if (product.Get_Product_Id(out productId))
                {
                    Console.WriteLine("Product ID: " + productId);
                    if (args.Length < 3 || Write_Hex_File(product, args[2]))
                    {
                        product.Close();
                        return 0;
                    }
                }
            }
            Console.WriteLine("No response from the product");
            product.Close();
            return 1;
        }

        /// <summary>
        /// Program an Intel HEX file into the product's flash and set its program start
        /// </summary>
        /// <param name="product">The open product</param>
        /// <param name="fileName">The Intel HEX file</param>
        /// <returns>false when the product did not answer</returns>
        static bool Write_Hex_File(Product product, string fileName)
        {
            IntelHexLine line = new IntelHexLine();
            // Stays 0 until a type 04 record, so data records before one are written below
            // 0x10000.
            UInt32 upperAddress = 0;
            foreach (string text in File.ReadLines(fileName))
            {
                if (!line.ParseFromString(text))
                {
                    continue;
                }
                if (line.recordType == 0x01)
                {
                    // The end-of-file record ends programming, and lines after it are never read.
                    break;
                }

                // the record's data bytes read high byte first
                UInt32 value = 0;
                for (int i = 0; i < line.byteCount; i++)
                {
                    // For example, type 04 data 08 00 gives 0x0800, which makes upperAddress
                    // 0x08000000. With more than four bytes, only the last four survive the shift.
                    value = (value << 8) | line.data[i];
                }

                if (line.recordType == 0x04)
                {
                    upperAddress = value << 16;
                }
                else if (line.recordType == 0x05)
                {
                    if (!product.Set_Program_Start(value))
                    {
                        return false;
                    }
                }
                else if (line.recordType == 0x00)
                {
                    // four bytes a word, the first the lowest; a short last word is filled up with 0xFF
                    UInt32[] words = new UInt32[(line.byteCount + 3) / 4];
                    // For example, data 11 01 00 08 AB CD gives two words, 0x08000111 and
                    // 0xFFFFCDAB.
                    for (int i = 0; i < words.Length * 4; i++)
                    {
                        UInt32 b = (i < line.byteCount) ? line.data[i] : (UInt32)0xFF;
                        words[i / 4] |= b << (8 * (i % 4));
                    }
                    if (!product.Write_Flash_Code(upperAddress | line.address, words))
                    {
                        return false;
                    }
                }
            }
            Console.WriteLine("Programmed " + fileName);
            return true;
        }
    }
}
