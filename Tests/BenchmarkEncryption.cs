/*
 * Bench times encryption of 10,000 random 16-byte GUID arrays run in parallel, once through a
 * freshly built Encryptor and once through the shared Encryptor.Instance, and prints each time in
 * milliseconds. Before timing, it checks that encrypting the same bytes twice gives equal output.
 * It has no [TestMethod] attribute, so the MSTest runner does not pick it up; it must be called
 * directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    class BenchmarkEncryption
    {
        public const int nbItems = 10000;

        public void Bench()
        {
            var list = new List<byte[]>(nbItems);
            for (int i = 0; i < nbItems; i++)
                list.Add(Guid.NewGuid().ToByteArray());

            var enc = new Encryptor();

            var guid = list[0];

            // StructuralEqualityComparer compares the two byte arrays element by element, whereas
            // plain Equals would compare two distinct array references and fail.
            Assert.IsTrue(StructuralComparisons.StructuralEqualityComparer.Equals(Encryptor.Instance.Encrypt(guid, CustomMessageType.Benchmark), Encryptor.Instance.Encrypt(guid, CustomMessageType.Benchmark)));

            var sw = new Stopwatch();
            //first test
            {
                // Restart zeroes and starts the watch, so this first time also includes building
                // enc2.
                sw.Restart();
                var enc2 = new Encryptor();
                Parallel.ForEach(list, v => enc2.Encrypt(v, CustomMessageType.Benchmark));
                Console.WriteLine(string.Format("Test 1 took {0}", sw.ElapsedMilliseconds));

                sw.Restart();
                Parallel.ForEach(list, v => Encryptor.Instance.Encrypt(v, CustomMessageType.Benchmark));
            }

            // This is printed after the block, so it covers only the Encryptor.Instance loop;
            // ReadLine then waits for a key.
            Console.WriteLine(string.Format("Test 3 took {0}", sw.ElapsedMilliseconds));
            Console.ReadLine();

        }
    }
}
