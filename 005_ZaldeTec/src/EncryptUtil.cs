/*
 * Console menu loop that reads plain text and prints it RSA-encrypted with a built-in public key.
 * Main keeps calling ShowMenu until it returns End; choosing option 1 routes through Encrypt,
 * which reads a line and passes it to Processing, and Processing does the encryption with
 * NETCore.Encrypt.
 */
using System;
using NETCore.Encrypt;
using System.Security.Cryptography;

namespace ZaldeTec
{
    public class EncryptUtil
    {
        /// <summary>
        /// JSON RSA key holding only Modulus and Exponent; every private field is null.
        /// </summary>
        private const string Key = "{\"Modulus\":\"9UGQe/HceJMeIprlCoS3K4sdXWurbUhm/louLbGvwgoKuP/n0fWWJdtf9+hwfJyvNOxtIRW2HBTT8ckZDXD+pnWaeN7lDkBEpqKV+j/7gFM4Xp9Adowuuexg+TA87VZ4A8PCw+R5XideInTJMLqmZ4CnsFLH7NZPU9EqsP5wwsVszNQIsIm0pYQf2mGwPz8+cFkumIkNamG6ad8fdDijDy4a/aEVwUB8XwaK4Oe/jvWf0g/yE3Z41+FP8DkuEz/2ce9PEA1kzLN65NLltDs2ST5H8367Lq115FZwDMs3SuUecxcwRAZb+lbkQmZKb6cLCi97yB3CzlccgwnCPxKoOcfGk2qJtWkh5z2MYkxFCpv3JEQ166tr78xkldTRj4kd7loS7okQ5jkbI3D2s0Kbe2SxMBbF2qonyca1p71XVCUBFlW+4PX8a6Q/znk2iGEBvyio07wQxY6mJAVNuZTICswiKwyeYom1QsNgNRBKXSdB1L9SEnlBZLSWbhSY+yjrrg3bg2lMJ8snBs4U8CXJb+h4/86FhOrfDhyMv8xreYhq9SI09feTKyJqQ+f3XCuKi5i7Jj4rTxhfiwNI8aC5Byq8/etiK1s0VfEU48uLv3A1k6cGT89tWMoKFFQnf5XFQvdIP3Niz5dG+toSAmAMW30fPXk1cOo3/TxJrYJsrL0=\",\"Exponent\":\"AQAB\",\"P\":null,\"Q\":null,\"DP\":null,\"DQ\":null,\"InverseQ\":null,\"D\":null}";

        /// <summary>
        /// Begin and End take the implicit values 2 and 3 and serve as the menu loop's states.
        /// </summary>
        public enum MyEnum
        {
            Encrypt = 0,
            Decrypt = 1,
            Begin,
            End,
            Keys
        }
        public static void Main(string[] args)
        {
            // The loop body is empty: each ShowMenu call happens in the iterator step, and the
            // loop exits once it returns End.
            for (MyEnum v = MyEnum.Begin; v != MyEnum.End; v = ShowMenu()) { }
        }

        static MyEnum ShowMenu()
        {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Norvale Encryption utility");
            Console.WriteLine("=================================");
            Console.WriteLine("1. Encrypt value");
            Console.WriteLine("2. Exit");
            Console.WriteLine("=================");
            Console.Write("Select and press ENTER > ");
            // Non-numeric input fails TryParse and leaves v at 0, which falls through to Begin and
            // redraws the menu.
            int.TryParse(Console.ReadLine(), out int v);
            switch (v)
            {
                case 1: return Encrypt();
                case 2: return MyEnum.End;
            }
            return MyEnum.Begin;
        }

        static MyEnum Encrypt() 
        {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Norvale Encryption utility");
            Console.WriteLine("=================================");
            Console.WriteLine("");
            Console.Write("Enter plain text to encrypt > ");
            // ReadLine returns null at end of input, so it is replaced with an empty string.
            var encryptedText = Processing(Console.ReadLine()??string.Empty);
            Console.WriteLine("");
            Console.WriteLine("Encrypted text > "+encryptedText);
            return MyEnum.Begin;
        }

        static string Processing(string value) 
        {
            try
            {
                return EncryptProvider.RSAEncrypt(Key, value??"", RSAEncryptionPadding.Pkcs1, false);
            }
            catch
            {
                return $"ENCRYPTION ERROR!!! Try again.";
            }
        }

    }
}
