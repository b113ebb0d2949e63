/*
 * Handles Bitcoin deposits and withdrawals and builds Base58Check addresses. StartWatchThread
 * first processes the deposit files already in the deposit folder and then watches it for new
 * ones. After that it loops forever, sweeping each hour the Bitcoin cash of members logged out for
 * over a day through WithdrawAndSendMoneyToBitcoin. ProcessDeposit parses a deposit file, checks
 * it against a remote lookup and the member's address, credits the member and moves the file into
 * a subfolder named after the outcome. PubHashToAddress turns a hex hash into an address through
 * HexStringToBytes, GetHexBytes, ByteArrayToBase58Check and the nested Base58 encoder.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;

namespace PokerGameServer
{
  public static class BitcoinManager 
  {
    /// <summary>
    /// This method never returns, so it needs a thread of its own; the watcher it creates raises
    /// DepositFileChanged on other threads.
    /// </summary>
    public static void StartWatchThread()
    {
      if (!string.IsNullOrWhiteSpace(Settings.BitcoinFolderTransactionsDeposits))
      {
        Utility.CreateFolderIfNeeded(Settings.BitcoinFolderTransactionsDeposits);

        foreach (var file in Directory.GetFiles(Settings.BitcoinFolderTransactionsDeposits))
        {
          System.Console.WriteLine("Deposit file " + file);
          ProcessDeposit(file);
        }

        // The watcher sees only .txt files created directly in the deposit folder, not the files
        // MoveFileToFolder puts into its subfolders.
        var fsw = new FileSystemWatcher(Settings.BitcoinFolderTransactionsDeposits, "*.txt");
        fsw.Created += DepositFileChanged;
        fsw.EnableRaisingEvents = true; 
      }

      while (true)
      {
        try
        {
          using (var cnn = Sql.GetConnection())
          {
            // Selects Bitcoin user cash balances above the fee for members whose last logout was
            // more than 24 hours ago in UTC; each balance is withdrawn in full to the address
            // derived from the member's email.
            var cmdSql = new SqlCommand("select member.id, accounts.amount from member inner join accounts on accounts.idmember = member.id and currency = @p1 and accounts.[type] = @p2 and amount > @pMinAmount where DateLastLogout < DATEADD(hh, -24, GETUTCDATE())", cnn);
            cmdSql.Parameters.AddWithValue("@p1", (int) Currency.Bitcoins);
            cmdSql.Parameters.AddWithValue("@p2", (int)AccountType.UserCash);
            cmdSql.Parameters.Add("@pMinAmount", System.Data.SqlDbType.BigInt).Value = Settings.BitcoinFee;
            var dr = cmdSql.ExecuteReader();
            while (dr.Read())
            {
              var idMember = Sql.DbNullToInt(dr["id"]);
              var amount = Sql.DbNullToInt64(dr["amount"]);

              var m = Member.Select(idMember);
              if (m != null)
              {
                string messageToAssignToWithdrawal = "Automatic withdrawal";
                WithdrawAndSendMoneyToBitcoin(m, amount, MemberProfile.EmailToBitcoinAddress( m.Profile.Email), ref messageToAssignToWithdrawal);
              }
            }
          }
        }
        catch (System.Exception e)
        {
          ExceptionLog.Log("Error in checking for innnactive account", e);
        }      
       
        // An exception ends only the current sweep; the next sweep starts an hour later.
        Thread.Sleep(System.TimeSpan.FromHours(1));
      }
    }

    /// <summary>
    /// Return the amount that we will try to send
    /// </summary>
    public static long WithdrawAndSendMoneyToBitcoin(Member member, long amount, string addressToSendTheCoin, 
		ref string message)
    {  
        System.Console.WriteLine("Member {0} try to withdraw {1}", member, Formatting.FormatNumberWithUnit(amount, Currency.Bitcoins));

      // The query in StartWatchThread uses this same fee as its lower bound, so the balances it
      // returns pass this check.
      if (amount <= Settings.BitcoinFee)
      {        
        message = "Minimun transfer is 0.1 mBTC";
        System.Console.WriteLine (" *** amount too low");
        return 0;
      }

      // Returns the id from Transaction.Withdraw, or 0 when the amount is too low. message is
      // cleared only for a positive id; otherwise it keeps what the caller passed in.
      var idTransaction = Transaction.Withdraw(member.Id, amount, Currency.Bitcoins, addressToSendTheCoin, "Bitcoin", AccountType.UserCash);
      if (idTransaction > 0)
      {
        message = null;
        var account = Account.Select(member.Id, Currency.Bitcoins, AccountType.UserCash, true);
        // The account is read again after the withdrawal, and a balance below zero is only logged,
        // not undone.
        if (account.Amount < 0)
          ExceptionLog.Log("Error withdrawal end with negative value", new System.Exception(), true);
      }

      return idTransaction;
    }

    private static void DepositFileChanged(object sender, FileSystemEventArgs e)
    {
      ProcessDeposit(e.FullPath);
    }

    private static void ProcessDeposit(string file)
    {
      try
      {
        // The writer may still hold a new file open: wait until it has closed it
        while (File.Exists(file) && Util.IsFileLocked(file))
          Thread.Sleep(100);
        // The file must hold three lines in this order: transaction_hash, value and address. Each
        // label prefix is cut off by its length without checking the text.
        var lines = File.ReadAllLines(file);
        if (lines.Length < 3)
        {
          ExceptionLog.Log("Missing data transaction " + file, new System.Exception(), false);
          MoveFileToFolder(file, "dataerror", true);
          return;
        }

        var address = lines[2];
        address = address.Substring("address: ".Length);
        // A value that does not parse becomes 0. Such a file ends in negative if the lookup also
        // gives 0 and the address matches a member, and in forgedtx otherwise.
        var amount = Util.StrToInt64(lines[1].Substring("value: ".Length), 0);
        var txHash = lines[0].Substring("transaction_hash: ".Length);

        // Validate the transaction against blockchain.info
        long confirmedAmount;
        using (var client = new WebClient())
          confirmedAmount = Util.StrToInt64(client.DownloadString(string.Format("{0}q/txresult/{1}/{2}", Settings.Get("_BlockchainUrl", "https://blockchain.info/"), txHash, address)), 0);
        // The lookup response must parse to exactly the amount in the file. A failed download
        // throws into the catch below, which leaves the file in the deposit folder for the next
        // start-up scan.
        if (confirmedAmount != amount)
        {
          ExceptionLog.Log("Not confirmed transaction " + address, new System.Exception(), false);
          MoveFileToFolder(file, "forgedtx", true);
          return;
        }

        var idMember = Member.FindByBitcoinAddress(address);
        if (idMember == 0)
        {
          ExceptionLog.Log("No user found with address  " + address, new System.Exception(), false);
          MoveFileToFolder(file, "notfound", true);
          return;
        }

        if (amount <= 0)
        {
          ExceptionLog.Log("Negative deposit with address  " + address, new System.Exception(), false);
          MoveFileToFolder(file, "negative", true);
          return;
        }

        // The file is moved to processing before the credit, so if the deposit or the notification
        // throws, the file stays there and the start-up scan does not pick it up again.
        var tmpFile = MoveFileToFolder(file, "processing", true);
        Transaction.Deposit(idMember, amount, Currency.Bitcoins, txHash, "Bitcoin", AccountType.UserCash);
        // Only a member currently loaded in the engine is sent the new balance.
        var member = PokerEngine.Current.GetMember(idMember);
        if (member != null)
        {
          member.SendBalances(Currency.Bitcoins);
        }
        MoveFileToFolder(tmpFile, "processed", true);
      }
      catch (System.Exception ex)
      {
        ExceptionLog.Log("Error while processing transaction " + file, ex);
      }     
    }

    public static string PubHashToAddress(string pubHash, string addressType = "Bitcoin")
    {
      var hex = ValidateAndGetHexPublicHash(pubHash);
      if (hex == null)
        throw new System.ApplicationException("Invalid public hex key");

      // Byte 0 holds the version and bytes 1 to 20 hold the hash.
      var tmp = new byte[21];

      System.Array.Copy(hex, 0, tmp, 1, 20);
      int iAddressType;
      // addressType may be a number, which is used as the version byte directly. Testnet, Namecoin
      // and Litecoin select the values below, and any other text gives 0.
      if (!int.TryParse(addressType, out iAddressType))
        iAddressType = 0;
      if (addressType == "Testnet")
        iAddressType = 111;      
      if (addressType == "Namecoin")
        iAddressType = 52;    
      if (addressType == "Litecoin")
        iAddressType = 48;   
      

      // Only the low 8 bits are kept, so "300" gives version 44.
      tmp[0] = (byte)(iAddressType & 0xFF);
      return ByteArrayToBase58Check(tmp);
    }

    public static string ByteArrayToBase58Check(byte[] ba)
    {
      // The checksum is the first 4 bytes of a double SHA-256 of the payload, so a 21-byte input
      // becomes 25 bytes before encoding.
      var tmp = new byte[ba.Length + 4];
      System.Array.Copy(ba, tmp, ba.Length);

      // Calculate Checksum
      var sha = new Sha256Digest();
      sha.BlockUpdate(ba, 0, ba.Length);
      var hashData = new byte[32];
      sha.DoFinal(hashData, 0);
      // DoFinal resets the digest, so this second BlockUpdate hashes the first hash on its own.
      sha.BlockUpdate(hashData, 0, 32);
      sha.DoFinal(hashData, 0);

      // Add first 4 bytes as checksum
      for (var i = 0; i < 4; i++)
        tmp[ba.Length + i] = hashData[i];

      return BitcoinManager.Base58.FromByteArray(tmp);
    }

    public static byte[] ValidateAndGetHexPublicHash(string pubHash)
    {
      const int pubHashLength = 20;

      // With 20 as the minimum, inputs of 15 to 19 bytes are left-padded, and a 21-byte input with
      // a leading zero is trimmed, before the length check.
      var btmp = GetHexBytes(pubHash, pubHashLength);

      if (btmp == null || btmp.Length != pubHashLength)
        throw new System.ApplicationException("Hex is not 20 bytes.");

      return btmp;
    }

    public static byte[] GetHexBytes(string source, int minimum)
    {
      //this should do the job, a string of hex numbers will be accepted
      var btmp = HexStringToBytes(source);
      if (btmp == null)
      {
        return null;
      }

      // Lengths from minimum - 5 to minimum - 1 get leading zeros. With a minimum of 20, a 17-byte
      // array gets 3 zero bytes in front; shorter arrays pass through unchanged.
      if ((btmp.Length > (minimum - 6)) && (btmp.Length < minimum))
      {
        //byte[] is to small, pad with 0's
        var tmp = new byte[minimum];
        System.Array.Copy(btmp, 0, tmp, minimum - btmp.Length, btmp.Length);
        btmp = tmp;
      }

      // One extra leading zero byte is dropped, as in a 21-byte value starting with 00.
      if (btmp.Length == (minimum + 1) && btmp[0] == 0)
      {
        //remove leading zero
        var tmp = new byte[minimum];
        System.Array.Copy(btmp, 1, tmp, 0, minimum);
        btmp = tmp;
      }
      return btmp;
    }

    public static byte[] HexStringToBytes(string source, bool testingForValidHex = false)
    {
      var result = new List<byte>();

      bool bHaveFirst = false;
      byte cFirst = 0;

      //strip spaces, dashes, colons
      foreach (var charD in source)
      {
        // A separator turns a pending single digit into its own byte, so "a:bc" gives 0A BC.
        if ((charD == ' ') || (charD == '-') || (charD == ':'))
        {
          if (bHaveFirst)
          {
            result.Add(cFirst);
            cFirst = 0;
            bHaveFirst = false;
          }
          continue;
        }

        if (((charD >= '0') && (charD <= '9')) ||
            ((charD >= 'A') && (charD <= 'F')) ||
            ((charD >= 'a') && (charD <= 'f')))
        {
          // c ends up as the digit's value, from 0 to 15.
          byte c = (byte)(charD - '0');
          if ((charD >= 'A') && (charD <= 'F'))
          {
            c = (byte)(charD + 10 - 'A');
          }
          if ((charD >= 'a') && (charD <= 'f'))
          {
            c = (byte)(charD + 10 - 'a');
          }
          if (!bHaveFirst)
          {
            bHaveFirst = true;
            cFirst = c;
            continue;
          }
          // On the second digit, the first becomes the high nibble, so "3f" gives 0x3F.
          cFirst <<= 4;
          cFirst += c;
          result.Add(cFirst);
          cFirst = 0;
          bHaveFirst = false;
          continue;
        }

        // Other characters are skipped, unless testingForValidHex is set, in which case the whole
        // result is null.
        if (testingForValidHex)
        {
          return null;
        }
      }

      // A trailing unpaired digit becomes its own byte, so "abc" gives AB 0C.
      if (bHaveFirst)
      {
        result.Add(cFirst);
      }

      return result.ToArray();
    }

    static string MoveFileToFolder(string filename, string folder, bool isDeposit)
    {
      // The destination is folder/filename under the deposit or withdrawal root.
      var dstFilename = Path.Combine(isDeposit ? Settings.BitcoinFolderTransactionsDeposits: Settings.BitcoinFolderTransactionsWithdrawals, folder, Path.GetFileName(filename));
      Utility.CreateFolderIfNeeded(dstFilename);
      System.IO.File.Move(filename, dstFilename);

      return dstFilename;
    }

    private class Base58
    {
      const string B58 = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

      // Decode a Base58 string to a byte array
      public static byte[] ToByteArray(string base58)
      {
        // Builds the number one base-58 digit at a time; any character outside the alphabet makes
        // the result null.
        var bi2 = new BigInteger("0");

        foreach (var c in base58)
        {
          if (B58.IndexOf(c) != -1)
          {
            bi2 = bi2.Multiply(new BigInteger("58"));
            bi2 = bi2.Add(new BigInteger(B58.IndexOf(c).ToString()));
          }
          else
          {
            return null;
          }
        }

        var bytes = bi2.ToByteArrayUnsigned();

        // Add leading zeros
        foreach (var c in base58)
        {
          // Each leading '1' stands for a leading zero byte, which the numeric value cannot carry.
          if (c != '1')
            break;
          var tmp = new byte[bytes.Length + 1];
          System.Array.Copy(bytes, 0, tmp, 1, bytes.Length);
          bytes = tmp;
        }

        return bytes;
      }

      // Encode a byte array to Base58
      public static string FromByteArray(byte[] ba)
      {
        // Sign 1 reads the bytes as an unsigned big-endian number.
        BigInteger bi2 = new BigInteger(1, ba);

        var bi1 = new BigInteger("0");
        var bi58 = new BigInteger("58");

        var s = "";

        // Remainders come out least significant first, and each is prepended. For bytes 00 3A
        // (58), the remainders 0 and 1 give "21", and the leading zero byte then makes "121".
        while (bi2.CompareTo(bi1) > 0)
        {
          int dv = System.Convert.ToInt32(bi2.Mod(bi58).ToString());
          bi2 = bi2.Divide(bi58);
          s = B58.Substring(dv, 1) + s;
        }

        // Add leading zeros
        foreach (byte b in ba)
        {
          // Each leading zero byte becomes a '1', the alphabet's zero digit.
          if (b != 0)
            break;
          s = "1" + s;
        }

        return s;
      }
    }
  }
}
