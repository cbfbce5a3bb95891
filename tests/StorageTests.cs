/*
 * Exercises the Amt drive's 3PDStorage folder end to end. Each test mounts the drive on a new
 * random host name, so it gets a device of its own, then opens sessions with New-Item, writes and
 * reads blocks with Set-Content and Get-Content, and checks sizes, handles and errors. Invoke and
 * the inline WsmanConnection calls reach the same device directly, around the drive. They set up
 * states the drive can't make, such as a lock held by another application, a lowered Mtu or a
 * session already unregistered, or check what the drive did. Output is compared as text because
 * Run turns each PowerShell object into its string.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Text;
using System.Threading;
using Intel.Management.Wsman;
using Xunit;

namespace Intel.Management.PSModule.Tests
{
    /// <summary>
    /// Jobs A2-A6: the third-party data storage service through the AMT drive.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// Opens session s1 of Contoso\Vendor1\App1; $s names it.
        /// </summary>
        private const string S1 = @"$s = 'AMT:\3PDStorage\s1'; New-Item $s -StoragePath Contoso\Vendor1\App1 | Out-Null;";

        /// <summary>
        /// Runs a script on a new drive of its own host; each output object as text.
        /// </summary>
        private static string[] Run(string host, string script)
        {
            // Drive(host) is prepended so each script mounts its own AMT drive; PowerShellHost.Run
            // throws on the first error record, so any error fails the calling test.
            Collection<PSObject> output = PowerShellHost.Run(Drive(host) + script);
            string[] lines = new string[output.Count];
            for (int i = 0; i < output.Count; i++)
            {
                // ToString gives each object's text, so numbers, booleans and handles are compared
                // as strings such as True.
                lines[i] = output[i].ToString();
            }
            return lines;
        }

        private static string Drive(string host)
        {
            // No -Credential is passed: the drive's device is picked by host name alone.
            return "New-PSDrive -Name AMT -PSProvider Amt -Root " + host + " | Out-Null;";
        }

        private static string NewHost()
        {
            // The N format gives 32 hex digits with no hyphens; a new name each time means a
            // device of its own, in the state a new device starts from.
            return "st-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Invokes a storage method on the host's device directly, as another program would; gives
        /// its ReturnValue, or RegisterApplication's SessionHandle.
        /// </summary>
        private static string Invoke(string host, string method, params string[] nameValues)
        {
            // A reference with no selectors matches the first stored instance of the service
            // class.
            IManagedReference service = new WsmanConnection(host, null, null).NewReference("AMT_ThirdPartyDataStorageService");
            IManagedInstance input = service.CreateMethodInput(method);
            // nameValues holds names and values in turn, so its length must be even.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                input.SetProperty(nameValues[i], nameValues[i + 1]);
            }
            IManagedInstance output = service.InvokeMethod(input);
            // Only RegisterApplication answers with a session handle; for the other methods the
            // text of ReturnValue is the code, such as 0 for a LockBlock that succeeds.
            return output.GetProperty(method == "RegisterApplication" ? "SessionHandle" : "ReturnValue").ToString();
        }

        [Fact]
        public void A2_StorageServiceGivesItsPropertiesAndRetryThreshold()
        {
            // The five properties are read first; RetryThreshold is then set to 0 and read back by
            // name, and the finally puts back 5, the value the first read shows, even if the
            // read-back fails.
            Assert.Equal(new[] { "4096", "100000", "60", "30", "5", "0" }, Run(NewHost(),
                @"$p = Get-ItemProperty AMT:\3PDStorage; $p.Mtu; $p.WriteEraseLimit; $p.RegistrationTimeout; $p.LockTimeout; $p.RetryThreshold;" +
                @"try { Set-ItemProperty AMT:\3PDStorage -Name RetryThreshold -Value 0; (Get-ItemProperty AMT:\3PDStorage -Name RetryThreshold).RetryThreshold }" +
                @"finally { Set-ItemProperty AMT:\3PDStorage -Name RetryThreshold -Value 5 }"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("-Force")]
        public void A3_SessionIsListedAndRemoved(string force)
        {
            string host = NewHost();
            // Outputs, in order: the listed session name, BytesAvailable, ApplicationHandle,
            // StoragePath, the block count, SessionHandle, and the session names left after
            // Remove-Item, joined by commas.
            string[] lines = Run(host, S1 + @"Get-ChildItem AMT:\3PDStorage | % Name; $p = Get-ItemProperty $s;" +
                @"$p.BytesAvailable; $p.ApplicationHandle; $p.StoragePath; $p.Blocks.Count; $p.SessionHandle;" +
                @"Remove-Item $s " + force + @"; (Get-ChildItem AMT:\3PDStorage | % Name) -join ','");
            // lines[..5] covers indexes 0 to 4; the session handle at index 5 changes from run to
            // run and is checked below, and index 6 is empty since no session is left.
            Assert.Equal(new[] { "s1", "196608", "1", @"\\Contoso\Vendor1\App1", "0" }, lines[..5]);
            Assert.Equal("", lines[6]);
            // Asked directly about the removed session's handle, the device answers 15, the code
            // ForceRemovesTheSessionEvenWhenUnregistrationFails sees as AMT error 15 for a session
            // already unregistered, so Remove-Item unregistered it on the device both with and
            // without -Force.
            Assert.Equal("15", Invoke(host, "GetCurrentApplicationHandle", "SessionHandle", lines[5]));
        }

        [Fact]
        public void A4_SetContentWritesBlocks()
        {
            // A second Set-Content replaces a block's text rather than appending to it: notes
            // reads third, not third then second. Byte writes and reads raw bytes, and lines given
            // by -Value or piped in store alike. A block can be rewritten from its own read in one
            // command, and -AllocationSize 5000 yields an 8192-byte block. Only five blocks are
            // listed at the end, in creation order, so rewrites reuse their block.
            Assert.Equal(new[] { "third", "1,2,3", "third,fourth", "third,fourth", "1,2,3", "notes:4096", "raw:4096", "copy:4096", "piped:4096", "big:8192" }, Run(NewHost(), S1 +
                @"Set-Content $s -BlockName notes -Value first,second; Set-Content $s -BlockName notes -Value third;" +
                @"Get-Content $s -BlockName notes;" +
                @"Set-Content $s -BlockName raw -Encoding Byte -Value ([byte[]](1,2,3));" +
                @"(Get-Content $s -BlockName raw -Encoding Byte)[0..2] -join ',';" +
                @"$v = @(Get-Content $s -BlockName notes) + 'fourth'; Set-Content $s -BlockName copy -Value $v; $v | Set-Content $s -BlockName piped;" +
                @"(Get-Content $s -BlockName copy) -join ','; (Get-Content $s -BlockName piped) -join ',';" +
                @"Set-Content $s -BlockName raw -Encoding Byte -Value (Get-Content $s -BlockName raw -Encoding Byte)[0..2];" +
                @"(Get-Content $s -BlockName raw -Encoding Byte)[0..2] -join ',';" +
                @"Set-Content $s -BlockName big -AllocationSize 5000 -Value x;" +
                @"(Get-ItemProperty $s).Blocks | % { $_.BlockName + ':' + $_.BlockSize }"));
        }

        [Fact]
        public void A5_GetContentReadsBlocksByNameHandleAndStoragePath()
        {
            // Text reads stop at the first zero byte, so 65,66,0 reads as AB in both Ascii and
            // UTF8, while a Byte read returns the whole 4096-byte block, starting with 102, the
            // byte of f in first. The block is also found by its handle. Session s2, of another
            // application, reads it by the path Vendor1\App1, and its own Blocks list shows an
            // App1 block with StoragePath .\Vendor1\App1, which works as a path too.
            Assert.Equal(new[] { "first", "second", "AB", "AB", "4096:102", "first", "second", "first", "second", @".\Vendor1\App1", "first", "second" }, Run(NewHost(), S1 +
                @"Set-Content $s -BlockName notes -Value first,second; Get-Content $s -BlockName notes;" +
                @"Set-Content $s -BlockName ab -Encoding Byte -Value ([byte[]](65,66,0)); Get-Content $s -BlockName ab -Encoding Ascii; Get-Content $s -BlockName ab -Encoding UTF8;" +
                @"$b = Get-Content $s -BlockName notes -Encoding Byte; ""$($b.Count):$($b[0])"";" +
                @"Get-Content $s -BlockHandle (Get-ItemProperty $s).Blocks[0].Handle;" +
                @"New-Item AMT:\3PDStorage\s2 -StoragePath Contoso\Vendor2\App2 | Out-Null;" +
                @"Get-Content AMT:\3PDStorage\s2 -BlockName notes -StoragePath Vendor1\App1;" +
                @"$sp = (Get-ItemProperty AMT:\3PDStorage\s2).Blocks[0].StoragePath; $sp; Get-Content AMT:\3PDStorage\s2 -BlockName notes -StoragePath $sp"));
        }

        [Theory]
        [InlineData("-BlockHandle 9999", "The storage block was not found")]
        [InlineData(@"-BlockName notes -StoragePath Nobody\App9", "The storage application was not found")]
        public void A5_UnknownBlockOrApplicationIsAnError(string args, string message)
        {
            // Error is called directly, so the drive is mounted here by hand; an unknown block
            // handle and an unknown application path each end the script in an error with the
            // given message.
            Assert.Contains(message, PowerShellHost.Error(Drive(NewHost()) + S1 +
                @"Set-Content $s -BlockName notes -Value first; Get-Content $s " + args));
        }

        [Fact]
        public void A6_RemovedBlockIsFreedAndNoLongerListed()
        {
            // One small text block takes 4096 bytes, so 196608 free becomes 192512; calling Remove
            // on the block object drops it from Blocks and gives the 4096 bytes back.
            Assert.Equal(new[] { "192512", "0", "196608" }, Run(NewHost(), S1 +
                @"Set-Content $s -BlockName notes -Value first; (Get-ItemProperty $s).BytesAvailable;" +
                @"(Get-ItemProperty $s -Name Blocks).Blocks[0].Remove();" +
                @"(Get-ItemProperty $s -Name Blocks).Blocks.Count; (Get-ItemProperty $s).BytesAvailable"));
        }

        [Theory]
        [InlineData("App9", @"\\\\App9")]
        [InlineData(@"Vendor9\App9", @"\\\Vendor9\App9")]
        [InlineData(@"/Contoso//Vendor9/App9/Extra", @"\\Contoso\Vendor9\App9")]
        public void StoragePathOfOneTwoOrThreeParts(string path, string storagePath)
        {
            // Separators may be / or \, empty parts are skipped, and parts after the third are
            // dropped. One part is the application, two are vendor and application, and three are
            // enterprise, vendor and application, in the form \\enterprise\vendor\application with
            // missing parts empty: App9 gives four backslashes before App9, Vendor9\App9 three
            // before Vendor9.
            Assert.Equal(new[] { storagePath }, Run(NewHost(),
                @"New-Item AMT:\3PDStorage\s1 -StoragePath " + path + @" | Out-Null; (Get-ItemProperty AMT:\3PDStorage\s1).StoragePath"));
        }

        [Theory]
        [InlineData("-AllocationSize 4096", 4096, "4096", "192512")]
        [InlineData("-AllocationSize 4096", 5000, "8192", "188416")]
        public void AllocationSizeIsRoundedUpToTheContent(string allocation, int bytes, string blockSize, string bytesAvailable)
        {
            // -AllocationSize is only a floor: 4096 bytes fit exactly in the 4096 asked for, 5000
            // grow the block to 8192, and BytesAvailable drops by the block size from 196608, to
            // 192512 and 188416.
            Assert.Equal(new[] { blockSize, bytesAvailable }, Run(NewHost(), S1 +
                @"Set-Content $s -BlockName b -Encoding Byte " + allocation + " -Value ([byte[]]::new(" + bytes + "));" +
                @"$p = Get-ItemProperty $s; $p.Blocks[0].BlockSize; $p.BytesAvailable"));
        }

        [Theory]
        [InlineData("Ascii", 1)]
        [InlineData("UTF7", 1)]
        [InlineData("UTF8", 1)]
        [InlineData("Unicode", 2)]
        [InlineData("BigEndianUnicode", 2)]
        [InlineData("String", 2)]
        public void EachEncodingRoundTripsUpToItsTerminator(string encoding, int terminator)
        {
            // Ascii can't hold the non-ASCII characters, so its case writes a plain a; the others
            // add a character of two UTF-8 bytes and one of three, so lines hold multi-byte
            // characters.
            string first = encoding == "Ascii" ? "a" : "a\u0100\u4E00";
#pragma warning disable SYSLIB0001
            // String falls to the last branch, Encoding.Unicode, the same bytes as Unicode;
            // SYSLIB0001 is the obsolete warning that Encoding.UTF7 raises.
            Encoding enc = encoding == "Ascii" ? Encoding.ASCII : encoding == "UTF7" ? Encoding.UTF7 : encoding == "UTF8" ? Encoding.UTF8 :
                encoding == "BigEndianUnicode" ? Encoding.BigEndianUnicode : Encoding.Unicode;
#pragma warning restore SYSLIB0001
            // Every line, the last one too, is expected to end in a newline, with no byte-order
            // mark, since GetBytes writes none.
            byte[] expected = enc.GetBytes(first + Environment.NewLine + "second" + Environment.NewLine);
            string set = @"Set-Content $s -BlockName b -Encoding " + encoding;
            // The block is first filled with 100 x characters, so the terminator after the shorter
            // rewrite must overwrite nonzero bytes. The Byte read takes expected.Length +
            // terminator bytes: for UTF8, 6 bytes of the first line, a newline, 6 of second, a
            // newline, then one zero.
            string[] lines = Run(NewHost(), S1 + set + " -Value ('x' * 100); " + set + " -Value '" + first + "',second;" +
                @"Get-Content $s -BlockName b -Encoding " + encoding + @"; (Get-Content $s -BlockName b -Encoding Byte)[0.." +
                (expected.Length + terminator - 1) + "] -join ','");
            Assert.Equal(new[] { first, "second" }, lines[..2]);
            // One zero ends the encodings with one-byte units; two end the UTF-16 ones.
            Assert.Equal(string.Join(",", expected) + (terminator == 1 ? ",0" : ",0,0"), lines[2]);
        }

        [Theory]
        [InlineData(5, true, null)]
        [InlineData(1, false, "AMT error 18")]
        [InlineData(0, false, null)]
        public void LockIsRetriedWhileAnotherSessionHoldsIt(int retryThreshold, bool released, string error)
        {
            string host = NewHost();
            // The block handle is the only output, used below to lock the block from outside the
            // drive.
            string block = Run(host, S1 + @"Set-Content $s -BlockName notes -Value first; (Get-ItemProperty $s).Blocks[0].Handle")[0];
            // Another application registers straight on the device and takes the lock, so the
            // drive's session must wait for it.
            string other = Invoke(host, "RegisterApplication", "VendorName", "Other", "ApplicationName", "Locker", "EnterpriseName", "Contoso");
            Assert.Equal("0", Invoke(host, "LockBlock", "SessionHandle", other, "BlockHandle", block));
            // When released is true, the timer unlocks the block after 500 ms while the script
            // retries; otherwise its due time is infinite and it never fires. Disposing it at the
            // end keeps it from firing later.
            using (Timer unlock = new Timer(delegate { Invoke(host, "UnlockBlock", "SessionHandle", other, "BlockHandle", block); }, null, released ? 500 : Timeout.Infinite, Timeout.Infinite))
            {
                // The threshold is set on the new drive before S1 opens the session, and the
                // finally puts back 5 even if the read fails.
                string script = @"Set-ItemProperty AMT:\3PDStorage -Name RetryThreshold -Value " + retryThreshold + "; try { " + S1 +
                    @"Get-Content $s -BlockName notes } finally { Set-ItemProperty AMT:\3PDStorage -Name RetryThreshold -Value 5 }";
                // Threshold 5 outlasts the 500 ms hold and reads first; 1 with the lock never
                // freed fails with AMT error 18; 0 reads first though the other session still
                // holds the lock.
                if (error == null)
                {
                    Assert.Equal(new[] { "first" }, Run(host, script));
                }
                else
                {
                    Assert.Contains(error, PowerShellHost.Error(Drive(host) + script));
                }
            }
        }

        [Fact]
        public void WriteStopsWhenTheDeviceTakesFewerBytesThanSent()
        {
            string host = NewHost();
            IManagedReference service = new WsmanConnection(host, null, null).NewReference("AMT_ThirdPartyDataStorageService");
            // The device's Mtu is lowered to 1024 directly, with Get and Put on the service
            // instance, so the drive is not told of it.
            IManagedInstance settings = service.Get();
            settings.SetProperty("Mtu", "1024");
            service.Put(settings);
            // Bytes are $_ % 251 + 1, so none is 0: byte 1023 holds 1024 % 251 + 1 = 21, and byte
            // 1024 reading 0 shows that nothing past the first 1024 bytes was stored. The 5000
            // bytes still got an 8192-byte block, and the write raised no error, since Run fails
            // on any.
            Assert.Equal(new[] { "8192:21:0" }, Run(host, S1 +
                @"Set-Content $s -BlockName b -Encoding Byte -Value ([byte[]](1..5000 | % { $_ % 251 + 1 }));" +
                @"$r = Get-Content $s -BlockName b -Encoding Byte; ""$($r.Count):$($r[1023]):$($r[1024])"""));
        }

        [Theory]
        [InlineData("", "s1")]
        [InlineData("-Force", "")]
        public void ForceRemovesTheSessionEvenWhenUnregistrationFails(string force, string listed)
        {
            string host = NewHost();
            // Outputs: the caught message, then the sessions still listed. The session is first
            // unregistered on the device, so Remove-Item's own unregistration fails with AMT error
            // 15 in both cases; without -Force s1 stays on the drive, with it s1 is dropped.
            // [string]$h selects the string overload of SetProperty.
            Assert.Equal(new[] { "AMT error 15", listed }, Run(host, S1 + @"$h = (Get-ItemProperty $s).SessionHandle;" +
                "$r = [Intel.Management.Wsman.WsmanConnection]::new('" + host + "', $null, $null).NewReference('AMT_ThirdPartyDataStorageService');" +
                "$i = $r.CreateMethodInput('UnregisterApplication'); $i.SetProperty('SessionHandle', [string]$h); $r.InvokeMethod($i) | Out-Null;" +
                @"try { Remove-Item $s " + force + @" -ErrorAction Stop } catch { $_.Exception.Message };" +
                @"(Get-ChildItem AMT:\3PDStorage | % Name) -join ','"));
        }

        [Fact]
        public void NewSessionOfAnApplicationSeesBlocksOfApplicationsRegisteredAfterIt()
        {
            // s3 registers the same path as s1 after App2 has registered and reads App2's block;
            // it shares s1's application handle but gets a session handle of its own.
            string[] lines = Run(NewHost(), S1 + @"New-Item AMT:\3PDStorage\s2 -StoragePath Contoso\Vendor2\App2 | Out-Null;" +
                @"Set-Content AMT:\3PDStorage\s2 -BlockName shared -Value hello;" +
                @"New-Item AMT:\3PDStorage\s3 -StoragePath Contoso\Vendor1\App1 | Out-Null;" +
                @"Get-Content AMT:\3PDStorage\s3 -BlockName shared -StoragePath Vendor2\App2;" +
                @"$a = Get-ItemProperty $s; $b = Get-ItemProperty AMT:\3PDStorage\s3;" +
                @"$a.ApplicationHandle -eq $b.ApplicationHandle; $a.SessionHandle -ne $b.SessionHandle");
            Assert.Equal(new[] { "hello", "True", "True" }, lines);
        }
    }
}
