namespace RalbeTo {
	using System.Security.Cryptography;
    using System;
    
	/// <summary>
	/// An ISAAC generator with 256 words of state, seeded from RNGCryptoServiceProvider.
	/// </summary>
	public sealed class StrongRandom : RandomNumberGenerator {
        private const int SIZEL=8;
        private const int SIZE=(1 << SIZEL);
        /// <summary>
        /// MASK keeps byte offsets of whole words in the table: 255 &lt;&lt; 2, so after &gt;&gt; 2
        /// the index stays between 0 and 255.
        /// </summary>
        private const int MASK=((SIZE-1)<<2);

        private int count;
        private int[] rsl;
        private int[] mem;
        private int a, b, c;

        /// <summary>
        /// Provides a bytes that have no empty bytes in them.
        /// </summary>
        /// <param name="data">The data to have random 
        /// non-zero byte values inserted in.</param>
        public override void GetNonZeroBytes(byte[] data) {
            int indexPosition = 0;
            while (indexPosition < data.Length) {
                // Each Next() call supplies four bytes in the platform's byte order.
                byte[] bytes = BitConverter.GetBytes(Next());
                for (int bytesIndex = 0; indexPosition < data.Length && bytesIndex < bytes.Length; )
                {
                    byte nextByte = bytes[bytesIndex++];
                    // Zero bytes are dropped, so filling the array may use more than one Next()
                    // call per four bytes.
                    if (nextByte != 0) { data[indexPosition++] = nextByte; }
                }
            }
        }

        /// <summary>
        /// Fill a byte array with random numbers
        /// </summary>
        /// <param name="data">The byte array to fill</param>
        public override void GetBytes(byte[] data) {
            int indexPosition = 0;
            while (indexPosition < data.Length) {
                byte[] bytes = BitConverter.GetBytes(Next());
                // Any bytes left over from the last integer are thrown away.
                for (int bytesIndex = 0; indexPosition < data.Length && bytesIndex < bytes.Length; ) {
                    data[indexPosition++] = bytes[bytesIndex++];
                }
            }
        }

        /// <summary>
        /// Create a new instance of ISAAC
        /// </summary>
        public StrongRandom() {
            mem = new int[SIZE];
            rsl = new int[SIZE];

            // Only 20 seed bytes are drawn, which fill rsl[0] through rsl[4]; the rest of rsl
            // stays zero.
            byte[] hash = new byte[20];
            using (RNGCryptoServiceProvider seedSource = new RNGCryptoServiceProvider()) {
                seedSource.GetBytes(hash);
            }

            // Set our initial state to be our starting seed
            // We need to convert each group of 4 bytes to an 
            // integer to do this.
            for (int i = 0, j = 0; i < 20; i += 4, j++) {
                rsl[j] = BitConverter.ToInt32(hash, i);
            }

            // Initiate the generator
            Init(true);
        }

        /// <summary>
        /// Generate the next batch of 256 random integers
        /// </summary>
        void Isaac() {
            int i,x,y;

            // c counts rounds, so b changes with every batch.
            b += ++c;

            for(i=0;i<(SIZE>>1);i++) {
                // The loop body handles four words and moves i forward three more times, so i
                // steps by 4 in each pass.
                x=mem[i];a^=(a<<13);a+=mem[i+(SIZE>>1)]; 
                // Every word of mem is both read and overwritten here, so a batch depends on the
                // whole previous state.
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
 
                x=mem[++i];a^=(int)((uint)a>>6);a+=mem[i+(SIZE>>1)];
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
 
                x=mem[++i];a^=(a<<2);a+=mem[i+(SIZE>>1)];
                mem[i]=y=mem[(x&MASK)>>2]+a+b;rsl[i]=b=
                mem[((y>>8)&MASK)>>2]+x;
 
                x=mem[++i];a^=(int)((uint)a>>16);a+=mem[i+(SIZE>>1)];
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
            }
 
            // The second half combines each word with the matching word of the first half, which
            // was already updated above.
            for(i=(SIZE>>1);i<SIZE;i++) {
                x=mem[i];a^=(a<<13);a+=mem[i-(SIZE>>1)]; 
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
 
                x=mem[++i];a^=(int)((uint)a>>6);a+=mem[i-(SIZE>>1)]; 
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
 
                x=mem[++i];a^=(a<<2);a+=mem[i-(SIZE>>1)]; 
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
 
                x=mem[++i];a^=(int)((uint)a>>16);a+=mem[i-(SIZE>>1)]; 
                mem[i]=y=mem[(x&MASK)>>2]+a+b;
                rsl[i]=b=mem[((y>>8)&MASK)>>2]+x;
            }
        }

        /// <summary>
        /// Initilize the generator with a seed or restart it with a new seed that was
        /// given earlier
        /// </summary>
        /// <param name="flag">Whether to init with the seed (true) or restart with a new 
        /// seed given earlier (false)</param>
        void Init(bool flag) {
            int a,b,c,d,e,f,g,h,i;
 
            // Every one of the eight mixing words starts from the same constant.
            a=b=c=d=e=f=g=h=unchecked((int)0x9e3779b9);
 
            // Four mixing rounds are done before any seed data is added.
            for(i=0;i<4;i++) {
                a^=(b<<11);d+=a;b+=c;
                b^=(int)((uint)c>>2);e+=b;c+=d;
                c^=(d<<8); f+=c;d+=e;
                d^=(int)((uint)e>>16);g+=d;e+=f;
                e^=(f<<10);h+=e;f+=g;
                f^=(int)((uint)g>>4); a+=f;g+=h;
                g^=(h<<8); b+=g;h+=a;
                h^=(int)((uint)a>>9); c+=h;a+=b;
            }
 
            for(i=0;i<SIZE;i+=8) {
                // With flag set, rsl supplies the seed words, eight at a time.
                if (flag == true) {
                    a+=rsl[i];b+=rsl[i+1];c+=rsl[i+2];d+=rsl[i+3];
                    e+=rsl[i+4];f+=rsl[i+5];g+=rsl[i+6];h+=rsl[i+7];
                }
                a^=(b<<11);d+=a;b+=c;
                b^=(int)((uint)c>>2);e+=b;c+=d;
                c^=(d<<8); f+=c;d+=e;
                d^=(int)((uint)e>>16);g+=d;e+=f;
                e^=(f<<10);h+=e;f+=g;
                f^=(int)((uint)g>>4); a+=f;g+=h;
                g^=(h<<8); b+=g;h+=a;
                h^=(int)((uint)a>>9); c+=h;a+=b;
                mem[i]=a;mem[i+1]=b;mem[i+2]=c;mem[i+3]=d;
                mem[i+4]=e;mem[i+5]=f;mem[i+6]=g;mem[i+7]=h;
            }
 
            // A second pass over mem spreads each seed word through the whole state.
            if (flag == true)
            {
                for(i=0;i<SIZE;i+=8)
                {
                    a+=mem[i];b+=mem[i+1];c+=mem[i+2];d+=mem[i+3];
                    e+=mem[i+4];f+=mem[i+5];g+=mem[i+6];h+=mem[i+7];
                    a^=(b<<11);d+=a;b+=c;
                    b^=(int)((uint)c>>2);e+=b;c+=d;
                    c^=(d<<8); f+=c;d+=e;
                    d^=(int)((uint)e>>16);g+=d;e+=f;
                    e^=(f<<10);h+=e;f+=g;
                    f^=(int)((uint)g>>4); a+=f;g+=h;
                    g^=(h<<8); b+=g;h+=a;
                    h^=(int)((uint)a>>9); c+=h;a+=b;
                    mem[i]=a;mem[i+1]=b;mem[i+2]=c;mem[i+3]=d;
                    mem[i+4]=e;mem[i+5]=f;mem[i+6]=g;mem[i+7]=h;
                }
            }
            // The first batch is made at once, and count at 256 means the whole batch is still
            // unused.
            Isaac();
            count=SIZE;
        }

        /// <summary>
        /// Get the next integer
        /// </summary>
        /// <returns>Returns the next integer to use as a random number</returns>
        public int Next() {
            // Results are taken from rsl[255] down to rsl[0]; a new batch is made only once count
            // has run past zero.
            if (count-- == 0) {
                Isaac();
                // SIZE - 1 is 255, the top index, because this call uses that slot itself.
                count = SIZE - 1;
            }
            return rsl[count];
        }
	}
}
