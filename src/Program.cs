using System;
using System.IO;
using System.Management;
using System.Security;

namespace DelOlder
{
public class Program
{

    public struct BYTESPOST
    {
        // abbreviation with factor
        public string abbr;
        public long   mu;
        public BYTESPOST( string abbrv, int multip) 
        {
            abbr = abbrv;
            mu = multip;
        }
    }

    static private BYTESPOST[] postfixes = new BYTESPOST[7] {
            new BYTESPOST("GiB", 1073741824),
	        new BYTESPOST("MiB", 1048576),
	        new BYTESPOST("KiB", 1024), 
	        new BYTESPOST("GB", 1000000000), 
	        new BYTESPOST("MB", 1000000), 
            new BYTESPOST("kB", 1000),
	        new BYTESPOST("", 1)};



    static void Usage ()
    {

        Console.WriteLine("---------------------------------------------------------------------------");
        Console.WriteLine("Function:");
        Console.WriteLine("   keepnumber of files will be kept, oldest files in fileset will be deleted.");
        Console.WriteLine("");

        Console.WriteLine("Usage:");
        Console.WriteLine("   delolder fileset [/Keep:keepnumber] [/FreeDisk:freeDiskBytes] [/Age:Age] ");
        Console.WriteLine("                    [/Percent:PercentOfMax] [/Size:SizeInBytes] [/DeleteInv] [/Test] [/?]");
        Console.WriteLine("           fileset:  files to be deleted, use wildcards!");
        Console.WriteLine("        keepnumber:  number of files to be kept (>0)");
        Console.WriteLine("     freeDiskBytes:  delete older files until this number of bytes is");
        Console.WriteLine("                     free on the disk. (but keep at least keepnumber files)");
        Console.WriteLine("               Age:  Age in Days, Weeks, Months, Years");
        Console.WriteLine("      PercentOfMax:  kept files that smaller than this percentage of the ");
        Console.WriteLine("                     biggest file are treated as invalid");
        Console.WriteLine("       SizeInBytes:  kept files smaller than this size in bytes is treated ");
        Console.WriteLine("                     as invalid");
        Console.WriteLine("         deleteInv:  Invalid Files are deleted (otherwise they are ignored ");
        Console.WriteLine("                     i.e. kept but not counted)");
        Console.WriteLine("              test:  test-run, report actions without actually executing!");
        Console.WriteLine("");

        Console.WriteLine("Parameters");
        Console.WriteLine("    Numbers are named according to IEC 1996 and can be:");
        Console.WriteLine("      bytes:    e.g.  2048");
        Console.WriteLine("      Kilobyte:       2kb  = 2.000 bytes");
        Console.WriteLine("      Kibibyte:       2KiB = 2.048 bytes");
        Console.WriteLine("      Megabyte:       2Mb  = 2.000.000 bytes");
        Console.WriteLine("      Mebibyte:       2MiB = 2.097.152 bytes");
        Console.WriteLine("      Gigabyte:       2GB  = 2.000.000.000 bytes");
        Console.WriteLine("      Gibibyte:       2GiB = 2.147.483.648 bytes");
        Console.WriteLine("");

        Console.WriteLine("    Age is specified in:");
        Console.WriteLine("      Days:    e.g.   14");
        Console.WriteLine("      Weeks:          14W");
        Console.WriteLine("      Months:         2M");
        Console.WriteLine("      Years:          2Y");
        Console.WriteLine("");
        		
        Console.WriteLine("Note: Windows disk properties shows GiB although it says GB");
        Console.WriteLine("");
        
        Console.WriteLine("");
        Console.WriteLine("(c) Melrador, all Rights reserved (www.melrador.example)");
        Console.WriteLine("---------------------------------------------------------------------------");
    }


	static long nSizeThreshhold = 0;

	static bool bDeleteInv = false;
	static bool btest = false;
	
	static int total = 0;
	static int success = 0;
	static int kept = 0;
	static int fail = 0;
	static int invalid = 0;
	static long deletedbytes = 0;

	static DateTime[] Dates = null;
	static long[]     Sizes = null;
	static FileInfo[] files = null;
	    
	static long BytesToRemove = 0;   // in bytes: diskfree threshhold to reach by deleting files


    // converts string parameter with number into bytes
    //   (valid numbers: 200, 2.34KiB, 3.4MiB, 3.45GiB, 4GB:
    //   There may not be blanks within the number
    private static long GetByteNumber(string number)
    {
        int pos;
        long fact = 1; // factor given in number

        // Suffixes are matched case-insensitively, so "2kb", "2KB" and "2kB" all mean 2000 bytes.
        number = number.ToLower();
        
        // find any factor to multiply with given in number
        for (int indicator=0; postfixes[indicator].mu != 1; indicator++) {
            pos = number.LastIndexOf(postfixes[indicator].abbr.ToLower());
            // pos must be greater than 0, so a suffix needs at least one digit in front of it, and
            // a bare "kb" is left for Convert to reject.
            if (pos > 0) {
                fact = postfixes[indicator].mu;
                number = number.Remove(pos, postfixes[indicator].abbr.Length);
            }
        }

        // Fractions are allowed and the result is rounded to whole bytes, e.g. "2.34KiB" gives
        // 2.34 * 1024 = 2396.16, which becomes 2396. The decimal separator follows the current
        // culture. Any text that is left over makes Convert throw, and every caller catches that.
        return Convert.ToInt64(fact * Convert.ToDouble(number));
    }



    //
    // covert day|year|month into date
    //
    private static DateTime GetBirthday(string age)
    {
        DateTime Birthday = DateTime.Now;

        age = age.ToLower();
        int pos;

        // Only the first matching letter counts, tested in the order w, m, y, so "2m" means months
        // and anything without a letter means days.
        if ( 0 <= (pos=age.IndexOf("w"))) {   // weeks
            age = age.Substring(0, (pos) );
            // Weeks and days accept fractions, while months and years must be whole numbers for
            // Convert.ToInt32.
            Birthday = Birthday.AddDays(-7*Convert.ToDouble(age));
        } else if ( 0 <= (pos=age.IndexOf("m"))) { // Month
            age = age.Substring(0, (pos) );
            Birthday = Birthday.AddMonths(-1*Convert.ToInt32(age));
        } else if ( 0 <= (pos=age.IndexOf("y"))) { // Year
            age = age.Substring(0, (pos) );
            Birthday = Birthday.AddYears(-1*Convert.ToInt32(age));
        } else {                                  // Days
            Birthday = Birthday.AddDays(-1*Convert.ToDouble(age));
        }
        
        return Birthday;
    }




    /* throw the file away */
	private static int FileDelete(FileInfo fi, String msg, ref int nErr)
	{
    try {
		fi.Delete();
        Console.WriteLine("{1} {0} ", fi.FullName, msg);
        success++;
        deletedbytes += fi.Length;
    }
	catch ( IOException e ) 
	{
		Console.WriteLine("");
		Console.WriteLine("Exception during delete for file " + fi.FullName);
		Console.WriteLine(e.Message);
		fail++;
		nErr=3;
	}
	catch ( SecurityException e ) 
	{
		Console.WriteLine("Securityfehler during delete for file " + fi.FullName);
		Console.WriteLine(e.Message);
		fail++;
		nErr=3;
	}
    catch (UnauthorizedAccessException e) {
		Console.WriteLine("UnauthorizedAccess (Directory) during delete " + fi.FullName);
		Console.WriteLine(e.Message);
        fail++;
        nErr = 3;
    }
	
	return nErr;
	}


	// Take the path apart and collect the information
	private static void SplitPath(string path, ref string dir, ref string file, ref string disk)
	{

        // C:\\TEMP;          C:\\
        // \\Host\\Folder  ;  \\HOST\\
        // \\TEMP          ;  \\

        string   fullpath = path;
        // The last segment is the file pattern and everything before it is the directory, e.g.
        // "C:\TEMP\*.bak" gives dir "C:\TEMP\" and file "*.bak".
        string[] brokenpath = fullpath.Split('\\');
        int i,j;

        disk = "";
        // check if ":" is within the path
        i= path.IndexOf(":");
        if (i>0)
        {
            disk = path.Substring(0, i+1);
        }
        if ((disk=="") && (path.StartsWith ("\\\\")) )
        { // differentiate \\HOST\Folder and \\TEMP
	    // get \\HOST\\ ...
            for (j=0; j < 4 && j < brokenpath.Length; j++)
            {
                disk = disk + brokenpath[j] + "\\";
            }
        }

        // relative, absolute       
        file = brokenpath[0];
        dir = "";
        for (i=1; i < brokenpath.Length; i++)
        {
            // get the full directory path
            dir = dir + file + '\\';
            file = brokenpath[i];
        }
        // A bare pattern with no backslash is searched in the current directory.
        if (dir.Length == 0)
        {
           dir = ".\\";
        }
        return;
	}


	// found valid files and extract info to arrays
	private static void ExtractFileInformation(ref long nMaxFileSize)
	{
            // create arrays to hold dates and files for sorting
            Dates = new DateTime[files.Length];
            Sizes = new long[files.Length];

            // extract date,size,max size
            for (int curfile = 0; curfile < files.Length; curfile ++)
            {
                // prepare for sorting
                Dates[curfile] = files[curfile].LastWriteTime;
                Sizes[curfile] = files[curfile].Length;

                // find the maximum file size
                if (Sizes[curfile] > nMaxFileSize) {
                    nMaxFileSize = Sizes[curfile];
                }
            }

            // sort the files by date, and their sizes with them
            Array.Sort((DateTime[])Dates.Clone(), Sizes);
            Array.Sort(Dates, files);
	}






    //
    // convert bytes into Value with Unit Kilobyte, Megabyte or Gigabyte
    //   the value is given in hundreds, because the remainder function
    //   only works with int and percentage should remain significant to 2 digits
    //
    private static double GetValueUnit(long l, ref string unit)
    {
        // This is only the fallback for l <= 0; any positive value matches at least the final
        // entry with factor 1.
        BYTESPOST result = postfixes[2];

        // select unit
        foreach (BYTESPOST p in postfixes)
        {
            if (l >= p.mu)
            {   // found applicable unit
                result = p;
                break;
            }
        }

        // compute fractional value 
        unit = result.abbr;
        // 100*l/result.mu is long division, so the value is truncated to hundredths before the 0.5
        // is added, e.g. 1536 gives 153600/1024 = 150, printed as "1.50KiB".
        return Convert.ToInt64(0.5+100*l/result.mu);
    }

    //
    // convert bytes into a nice printable string
    // 
    private static string GetBytes(long l)
    {
        string unit = "";
        double dVal = GetValueUnit(l, ref unit);

        string sBytes = string.Format("{0:F2}{1}", dVal/100, unit);

        return sBytes; 
    }



	// returns current disk free space in bytes (long)
	private static long GetCurrentFreeSpace(string disk)
	{
        long DiskSize;
	    try
	    {
            // The WMI deviceid has the form "C:" with no trailing backslash, while
            // DirectoryInfo.Root returns "C:\".
            if (disk.EndsWith("\\")) // drop last '\' too
                disk = disk.Substring(0, disk.Length-1);

            // get the size from windows management
            ManagementObject o = new ManagementObject("win32_logicaldisk.deviceid=\"" + disk  + "\"");
            o.Get();
            DiskSize = Convert.ToInt64(o["FreeSpace"]);
	    } 
	    catch ( Exception e ) 
	    {
		    Console.WriteLine("Unable to get DiskSize for {0}", disk);
            Console.WriteLine(e.Message);
		    // On failure -1 is returned, which no disk can have, and the caller deletes nothing.
		    DiskSize = -1;
	    }
        if (DiskSize > 0)
	        Console.WriteLine("Logical Disk FreeSpace = {0}", GetBytes(DiskSize));
        return DiskSize;
	}



	//
	// validity-check the given files
	//
    private static bool FileIsValid(long Size)
    {
        // A threshold of 0 means neither /size nor /percent took effect, and every file counts as
        // valid.
        if (0==nSizeThreshhold) { // no checking required
            return true;
        } else if (Size < nSizeThreshhold) {
            return false;
        }
        return true;
    }



	//
	// two options: delete or ignore invalid files
	//
	private static int HandleInvalidFile(int i)
	{
		int nErr=0;
		invalid ++;
	    // In test mode the bytes are counted as if the invalid file had been deleted, so the
	    // free-space target behaves the same way as in a real run.
	    if (btest && bDeleteInv) {
		    Console.WriteLine(" would have deleted invalid file {0}", files[i].FullName, i);
            success++;
            deletedbytes += Sizes[i];
	    } else if (bDeleteInv ) {
	        nErr = FileDelete(files[i], " delete invalid file", ref nErr);
        } else {
            Console.WriteLine("ignored invalid file {0} ", files[i].FullName, i);
        }

		return nErr;
	}




	//
	// counts backwards from last file until threshhold reached
	//
	private static int SkipFilesToKeep(long keepnumber, DateTime Birthday, ref int nErr)
	{
	    int i;


        // don't delete newer files than 'Birthday' or keep the ones that should be kept
        for (i = files.Length-1; i >= 0 && (0 < keepnumber || Dates[i] >= Birthday); i--) 
        { // keep the ones that should be kept and everything but delete all invalid ones too
            // An invalid file does not use up a keep slot, so keepnumber always counts valid files
            // only.
            if (!FileIsValid(Sizes[i])) // Threshholdning: small files are deleted as well like oldest ones
            { // skip if invalid = ignore or handle invalid
                if (0 != HandleInvalidFile(i)) {
                    nErr = 3;
                }
            }
            else
            {
            			Console.WriteLine("      to keep {0} ", files[i].FullName, i);
                keepnumber--;
                kept++;
            }
        }
        // The result is the index of the newest file that may be deleted, or -1 when every file is
        // kept.
        return i;  // points to file before first file to keep
    }



    //
    // main work of deleting:
    //
    private static int DelOlder(string path, long keepnumber, long nSizePercent, long nSize, long nfreeDisk, DateTime Birthday)
    {
        string dir="";
        string file="";
        string disk="";
        int    nErr=0;   // final result of deletions
        long nMaxFileSize = 0;

        // ascertain no rubbish from last run is here
        nSizeThreshhold = 0;
        BytesToRemove  = 0;
        total=0; success = 0; kept = 0; fail = 0; invalid = 0;

        // get all info of file and directory strings
        SplitPath(path, ref dir,ref file, ref disk);

        // Check directory
        DirectoryInfo fs = new DirectoryInfo(dir);
        if (!fs.Exists)
        {
            Console.WriteLine("directory {0} does not exist!", dir);
            return 5;
        }


        // compute what to remove to achieve disk space criterion:
        disk = fs.Root.ToString();  // currently we have to assume no UNC path was given in the target fileset
        BytesToRemove = 0;
        if (0 != nfreeDisk) 
        {  // should we keep free space ?
            // A negative result means the free-space target is already met. Zero here or a missing
            // /FreeDisk both lead to the branch that deletes without a byte limit.
            long freeSpace = GetCurrentFreeSpace(disk);
            if (0 > freeSpace) {
                return 2;
            }
            BytesToRemove = nfreeDisk - freeSpace;
        }
        if (0 > BytesToRemove)
        {
            Console.WriteLine("Enough disk space, no action");
        }
        else
        {
            // Find files
            files = fs.GetFiles(file);
            total = files.Length;

            if (files.Length>0) 
            {
                // extract file information
                Dates = null;
                Sizes = null;
                ExtractFileInformation(ref nMaxFileSize);


                // prepare size criterion: nSizeThreshhold is the Min-Size to keep a file to !
                if (nSizePercent > 0)
                {
                    // Integer arithmetic truncates the threshold, e.g. a largest file of 1000
                    // bytes at 90% gives a minimum of 900 bytes.
                    nSizeThreshhold = nMaxFileSize * nSizePercent / 100;
                }
                // /size takes precedence whenever both values are positive.
                if (nSize > 0)
                { // overwrite threshhold, if given (i.e. non 0)
                    nSizeThreshhold = nSize;
                }


                // count backwards from last file until threshhold reached
                int lastfiletokeep = SkipFilesToKeep(keepnumber, Birthday, ref nErr);

                // delete the older ones:
                for (int curfile = 0; (curfile <= lastfiletokeep) && ((0 == BytesToRemove) || (deletedbytes < BytesToRemove) ); curfile ++)
                {
	    	            if (!btest) { 
                            // nErr becomes 3 on any failed delete and is never reset, so a single
                            // failure sets the exit code.
                            FileDelete(files[curfile], Convert.ToString(curfile) + "           delete", ref nErr);
		            } else {
			            Console.WriteLine(" would have deleted {0} ", files[curfile].FullName, curfile);
                        success++;
                        deletedbytes += Sizes[curfile];
		            }
                }
            }
        }

        // report the free disk space reached:
        if ((0 != BytesToRemove) && (0 < deletedbytes))
        {
            // The free space is read again only when a disk target was set and something was
            // removed; the value is only printed.
            GetCurrentFreeSpace(disk); // If test is set, this value doesn't change at all
        }

        
        // Statistics:
    	Console.WriteLine("");

        if (total>0) {
    	    Console.WriteLine("DelOlder kept {0}, {4} {1} and failed for {2} out of total {3} files", kept, success, fail, total, (btest)? "would delete" : "deleted");
        }
        if (invalid > 0) {
            Console.WriteLine("{0} invalid files", invalid);
        }

        if (deletedbytes > 0)
        {
	    	Console.WriteLine("{1} {0}", GetBytes(deletedbytes), (btest)? "would have deleted" : "deleted");
        }

        // The exit code is 0 on success, 2 if the free space cannot be read, 3 if any delete
        // failed, and 5 if the directory is missing.
        return nErr;
    }





    //
    // gives powerfull help to user:
    //
    private static int Main(string[] args)
    {
    	int    nErr=0;

        bDeleteInv = false;
        btest = false;
        long nSizePercent = 0;
        long nSize = 0;
        long keepnumber = 0;
        DateTime Birthday = DateTime.MaxValue;
        long nfreeDisk=0;
        string sFile="";    // fileset name to be deleted 

        Console.WriteLine("MelraDor DelOlder 1.00.04");

        // At least two arguments are required, so a fileset by itself prints the usage text and
        // exits with code 1.
        if (args.Length < 2)  // output usage hints and quit
        {
            Usage();
            nErr = 1;
        }

        if (nErr==0) {
            // get all parameters
            for (int argc=0; argc < args.Length; argc ++)
            {
    		    // Options are lowercased before matching, and the fileset argument is lowercased
    		    // as well.
    		    args[argc]=args[argc].ToLower();
                // use number of entities to keep
                if (args[argc].StartsWith("/keep"))
                {
	                int pos = args[argc].LastIndexOf(":");
	                if (pos <= 0) {
	                    Console.WriteLine("Please provide a valid number of files to keep, e.g. \"/keep:3\".  \"{0}\" is not valid", args[argc]);
	                    nErr = 2;
	                } else {
                        try {
                            // The keep count goes through the byte parser, so "/keep:2k" means
                            // 2000 files.
                            keepnumber = GetByteNumber(args[argc].Substring(pos+1));
	                    } catch (Exception e) {
	                        Console.WriteLine("Please provide a valid number of files to keep, \"{0}\" is not valid", args[argc].Substring(pos+1));
	                        Console.WriteLine(e);
	                        nErr = 2;
	                    }
                    }
                    args[argc] = "";
                }
                else if (args[argc].StartsWith("/age"))
                {
	                int pos = args[argc].LastIndexOf(":");
	                if (pos <= 0) {
	                    Console.WriteLine("Please provide a valid age e.g. \"/Age:3W\".  \"{0}\" is not valid", args[argc]);
	                    nErr = 2;
	                } else {
                        try {
                            Birthday= GetBirthday(args[argc].Substring(pos+1));
	                    } catch (Exception e) {
	                        Console.WriteLine("Please provide a valid age \"{0}\" is not valid", args[argc].Substring(pos+1));
	                        Console.WriteLine(e);
	                        nErr = 2;
	                    }
                    }
                    args[argc] = "";
                }
                else if (args[argc].StartsWith("/freedisk"))
                {
	                int pos = args[argc].LastIndexOf(":");
	                if (pos <= 0) {
	                    Console.WriteLine("Please provide a valid free disk size to reach, e.g. \"/freeDisk:3GB\".  \"{0}\" is not valid", args[argc]);
	                    nErr = 2;
	                } else {
                        try {
                            nfreeDisk = GetByteNumber(args[argc].Substring(pos+1));
	                    } catch (Exception e) {
	                        Console.WriteLine("Please provide a valid free disk size to reach, e.g. \"/freeDisk:3GB\". \"{0}\" is not valid", args[argc].Substring(pos+1));
	                        Console.WriteLine(e);
	                        nErr = 2;
	                    }
                    }
                    args[argc] = "";
                }
                // get a fixed size threshhold, if wanted
                else if (args[argc].StartsWith("/size"))
                {
                    // /size and /percent exclude each other only when the other one has already
                    // been parsed with a positive value, so the order on the command line decides
                    // which check fires.
                    if (nSizePercent>0) {
                        Console.WriteLine("/size invalid: please specify either /size or /percentageOfMax");
                        nErr=2;
                    } else {
	                    int pos = args[argc].LastIndexOf(":");
	                    if (pos <= 0) {
	                        Console.WriteLine("Please provide a valid minimum size in bytes, e.g. \"/keep:3\".  \"{0}\" is not valid", args[argc]);
	                        nErr = 2;
	                    } else {
                            try {
                                nSize = GetByteNumber(args[argc].Substring(pos+1));
	                        } catch (Exception e) {
	                            Console.WriteLine("Please provide a valid size in bytes integer, \"{0}\" is not valid", args[argc].Substring(pos+1));
	                            Console.WriteLine(e);
	                            nErr = 2;
	                        }
                        }
                        args[argc] = "";
                    }
                }
                else if (args[argc].StartsWith("/delinv") || args[argc].StartsWith("/deleteinv"))
                {
                    bDeleteInv = true;
                    args[argc] = "";
                }
                // compute threshhold based on percentage of max found
                else if (args[argc].StartsWith("/percent"))
                {
                    if (nSize>0) {
                        Console.WriteLine("/percentageOfMax invalid: please specify either /size or /percentageOfMax");
                        nErr=2;
                    } else {
	                    int pos = args[argc].LastIndexOf(":");
                        // /percent without a colon defaults to 90%.
                        if (pos <= 0) { 
                            nSizePercent=90;
                        } else {
                            try {
                                nSizePercent = GetByteNumber(args[argc].Substring(pos+1));
                                // 100 is accepted, and then every file smaller than the largest
                                // one counts as invalid.
                                if (nSizePercent>100) {
                                    throw new System.Exception("Percentage too high");
                                }
	                        } catch (Exception e) {
	                            Console.WriteLine("Please provide a valid percentage of maximum filesize (<100), \"{0}\" is not valid", args[argc].Substring(pos+1));
	                            Console.WriteLine(e);
	                            nErr = 2;
	                        }
                        }
                        args[argc] = "";
                    }
                }
                else if (args[argc].StartsWith("/test"))
                {
                    btest = true;
                    args[argc] = "";
                }
                else if (args[argc].StartsWith("/"))
                {
                    Console.WriteLine("Unknown Option: {0}", args[argc]);
                    Usage();
                    nErr = 1;
                }
                else {
                    // Any argument that does not start with "/" is taken as the fileset, and a
                    // later one replaces an earlier one.
                    sFile=args[argc];
                }
            }

            // inform user
            Console.WriteLine("Parameters:");

            // Check for values
            if (sFile=="")
            {
                // An empty fileset is a usage error, so nothing is run.
                Console.WriteLine("Please supply a fileset to delete");
                nErr = 1;
            } else {
                Console.WriteLine("   Files:{0}", sFile);
            }
            if (0 < keepnumber) Console.WriteLine("   /keep:{0}", keepnumber);
            if (0 < nSizePercent) Console.WriteLine("   /percent:{0}", nSizePercent);
            if (DateTime.MaxValue != Birthday) Console.WriteLine("   /age:{0} (={1:g})", DateTime.Now.Subtract(Birthday).Days, Birthday);
            if (0 < nSize) Console.WriteLine("   /size:{0}", GetBytes(nSize));
            if (0 < nfreeDisk) Console.WriteLine("   /freeDisk:{0}", GetBytes(nfreeDisk));
            if (bDeleteInv) Console.WriteLine("   /deleteInvalid");
            if (btest) Console.WriteLine("   /test");
        }

    	// now get to work
	    if (nErr==0) 
	    {
            nErr = DelOlder(sFile, keepnumber, nSizePercent, nSize, nfreeDisk, Birthday);
	    }

		return nErr;
    }
}
}
