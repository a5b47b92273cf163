/*
 * Computes table-driven CRC-32 checksums over a byte range or over a stream cut into fixed-size
 * blocks, showing a progress form for long streams when asked. It also carries a file transfer and
 * a changeable path as event data. The static constructor fills the lookup table before any
 * Checksum call can use it.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MeldaRel.Networking {
	class CRC {
        public const uint Polynomial = 0xEDB88320;

        /// <summary>
        /// Holds 256 entries, one per byte value, each the result of eight reflected shift steps.
        /// </summary>
        static uint[] table;

		static CRC() {
			table = new uint[256];

			// Build the table
			for(int i = 0; i <= 0xFF; i++) {
				uint val = (uint)i;
				for(int bit = 8; bit > 0; bit--) {
					if((1 == (val & 1)))
						val = (val >> 1) ^ Polynomial;
					else
						val >>= 1;
				}
				table[i] = val;
			}
		}

		/// <summary>
		/// Folds len bytes starting at ofs into crc, one table lookup per byte. The caller chooses
		/// the start value, and no final inversion is applied.
		/// </summary>
		public static void Checksum(byte[] buf, int ofs, int len, ref uint crc){
			uint hval = crc;
			for(int i = 0; i < len; i++) 
				hval = ((hval >> 8) & 0x00FFFFFF) ^ table[(int)(hval ^ buf[ofs + i]) & 0xFF];
			crc = hval;
		}

        //Checks a stream block by block
        public static uint[] Checksums(Stream s, int blockSize) {
            return Checksums(s, blockSize, false);
        }

        public static uint[] Checksums(Stream s, int blockSize, bool showui) {
            // Rounds up, so Length 10 with blockSize 4 gives (10 + 3) / 4 = 3 blocks.
            int reqLen = (int)((s.Length + blockSize - 1) / blockSize);
            CrcChecksumProgressForm prg = null;

            //Only show the progress bar for large streams
            if (showui && reqLen / 2 > 1000) {
                // Reached only when reqLen is 2002 or more, since reqLen / 2 uses integer
                // division.
                prg = new CrcChecksumProgressForm();
                prg.Show();
            }
            uint[] ret = new uint[reqLen];
            byte[] buf = new byte[blockSize];
            try {
                for (int i = 0; i < reqLen; i++) {
                    int bytes = s.Read(buf, 0, blockSize);
                    // Stopping early leaves the remaining entries at 0.
                    if (bytes == 0)
                        break;
                    // Each block starts from 0 because the new array is zero-filled, so every
                    // block gets its own independent value.
                    Checksum(buf, 0, bytes, ref ret[i]);
                    if (null != prg)
                        prg.Progress = (decimal)i / (decimal)reqLen;
                }
            } finally {
                // Runs even if Read throws, so the progress form is always closed and disposed.
                if (null != prg) {
                    prg.Close();
                    prg.Dispose();
                }
            }

            return ret;
        }
	}

    public class FileTransferControlEventArgs : EventArgs {
        string path;
        FileTransfer ft;
        public FileTransferControlEventArgs(FileTransfer ft, string path) {
            this.ft = ft;
            this.path = path;
        }

        public string Path {
            get { return path; }
            set { path = value; }
        }

        public FileTransfer FileTransfer{
            get { return ft; }
        }
    }

}
