using System;

namespace EVRAFEN
{
    /// <summary>
    /// Start of the program: reads the version and product id of the product on a serial port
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

            Product product = new Product();
            if (!product.Open(args[0], int.Parse(args[1])))
            {
                return 1;
            }

            string version;
            UInt16 productId;
            if (product.Get_Version(out version))
            {
                Console.WriteLine("Version: " + version);
                if (product.Get_Product_Id(out productId))
                {
                    Console.WriteLine("Product ID: " + productId);
                    product.Close();
                    return 0;
                }
            }
            Console.WriteLine("No response from the product");
            product.Close();
            return 1;
        }
    }
}
