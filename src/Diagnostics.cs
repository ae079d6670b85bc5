/*
 * Runs one diagnostic request chosen by its kind and collects the findings in a Batch. It covers a
 * WMI inventory of hardware, Windows, drivers, printers and shares, plus file and Jet tests run
 * inside a new subfolder of a chosen root. The share and Jet tests hold a lock themselves and then
 * send a lock-probe or jet-probe request through Worker.Run. They judge the returned Batch by its
 * ProbeStatus, either "Geblokkeerd" or "Geschreven". LockProbe and JetProbe are reached through
 * the same switch in Run and only set ProbeStatus, sometimes with one observation. Each test
 * removes its own files through Cleanup, which reports any file it cannot remove as a finding.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace CalvaVia
{
    internal static class Diagnostics
    {
        /// <summary>
        /// A failed diagnostic never throws out of here: any exception is unwrapped to its
        /// innermost cause and recorded under the request kind, so the caller always gets a Batch.
        /// An unknown Kind ends up in the same catch through the ArgumentException.
        /// </summary>
        internal static Batch Run(Request request)
        {
            var b = new Batch();
            try
            {
                switch (request.Kind)
                {
                    // The server report comes first, then the inventory, printers and shares. The
                    // WHERE clause lists only shares whose Win32_Share Type is 0.
                    case "server": b.ServerReport = ServerCheck.Run(); Inventory(b); Printers(b); Query(b,"Shares","SELECT Name,Path,Description FROM Win32_Share WHERE Type=0",new[]{"Name","Path","Description"});break;
                    case "inventory": Inventory(b); break; case "printers": Printers(b); break;
                    case "share": Share(b, request.Path); break; case "jet": Jet(b, request.Path); break;
                    case "lock-probe": LockProbe(b, request.Path); break; case "jet-probe": JetProbe(b, request.Path, request.Value); break;
                    // Blocks the calling thread for 10 seconds and adds no finding, so the Batch
                    // comes back empty.
                    case "delay-selfcheck": Thread.Sleep(10000); break;
                    default: throw new ArgumentException("Onbekende diagnose.");
                }
            }
            catch (Exception ex) { while (ex.InnerException!=null) ex=ex.InnerException; b.Add(request.Kind,"Uitvoering","Nader onderzoek nodig",ex.GetType().Name+": "+ex.Message); }
            return b;
        }
        /// <summary>
        /// Array properties such as IPAddress are joined with ", ". A null property becomes an
        /// empty string through Convert.ToString. InvariantCulture keeps numbers free of the local
        /// format.
        /// </summary>
        static string Val(ManagementBaseObject item,string property){object v=item[property];Array array=v as Array;if(array!=null)return string.Join(", ",array.Cast<object>());return Convert.ToString(v,CultureInfo.InvariantCulture);}
        static void Query(Batch result,string area,string query,string[] fields)
        {
            try
            {
                // With ReturnImmediately off, Get waits for the query instead of returning at
                // once. Timeout limits each wait to 8 seconds.
                var options=new EnumerationOptions{Timeout=TimeSpan.FromSeconds(8),ReturnImmediately=false};
                using(var s=new ManagementObjectSearcher("root\\cimv2",query,options))
                using(var c=s.Get())
                {
                    int count=0;
                    // Each row becomes one finding named by the value of the first field, with one
                    // "field: value" line per field. Every ManagementObject is disposed in its own
                    // iteration.
                    foreach(ManagementObject item in c)using(item){result.Add(area,Val(item,fields[0]),"Informatie",string.Join("\n",fields.Select(f=>f+": "+Val(item,f))));count++;}
                    // An empty result still adds a finding, so the area never disappears from the
                    // report without a trace.
                    if(count==0)result.Add(area,"Inventarisatie","Niet vastgesteld","Geen gegevens geretourneerd.");
                }
            }
            catch(Exception ex){result.Add(area,"Inventarisatie","Niet vastgesteld",ex.Message);}
        }
        static void Inventory(Batch result)
        {
            // Added before any query and without WMI, so this line appears even when every query
            // below fails.
            result.Add("Omgeving","Uitvoeringscontext","Informatie","32-bit proces; .NET "+Environment.Version+"; 64-bit Windows: "+Environment.Is64BitOperatingSystem+". Lokale gegevens zijn geen bewijs van fysieke hosthardware of hypervisorversie bij een VM.");
            // Each Query catches its own errors, so one failing class does not stop the classes
            // after it.
            Query(result,"Systeem","SELECT Manufacturer,Model,TotalPhysicalMemory,HypervisorPresent FROM Win32_ComputerSystem",new[]{"Manufacturer","Model","TotalPhysicalMemory","HypervisorPresent"});
            Query(result,"Windows","SELECT Caption,Version,BuildNumber,OSArchitecture,FreePhysicalMemory,LastBootUpTime FROM Win32_OperatingSystem",new[]{"Caption","Version","BuildNumber","OSArchitecture","FreePhysicalMemory","LastBootUpTime"});
            Query(result,"BIOS","SELECT Manufacturer,SMBIOSBIOSVersion,SerialNumber FROM Win32_BIOS",new[]{"Manufacturer","SMBIOSBIOSVersion","SerialNumber"});
            Query(result,"Processor","SELECT Name,NumberOfCores,NumberOfLogicalProcessors,LoadPercentage FROM Win32_Processor",new[]{"Name","NumberOfCores","NumberOfLogicalProcessors","LoadPercentage"});
            Query(result,"Schijven","SELECT DeviceID,DriveType,FileSystem,Size,FreeSpace,ProviderName FROM Win32_LogicalDisk",new[]{"DeviceID","DriveType","FileSystem","Size","FreeSpace","ProviderName"});
            Query(result,"Netwerk","SELECT Description,MACAddress,IPAddress,DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True",new[]{"Description","MACAddress","IPAddress","DHCPEnabled"});
            Query(result,"Drivers","SELECT DeviceName,DriverVersion,DriverProviderName,IsSigned,Signer FROM Win32_PnPSignedDriver",new[]{"DeviceName","DriverVersion","DriverProviderName","IsSigned","Signer"});
            result.Add("Drivers","Certificering","Niet automatisch beoordeeld","Een ondertekening bewijst op zichzelf geen WHCP/HLK-certificering. Geen automatische beoordeling van bekende driverbugs.");
        }
        static void Printers(Batch result)
        {
            Query(result,"Printers","SELECT Name,DriverName,PortName,Default,WorkOffline,PrinterStatus FROM Win32_Printer",new[]{"Name","DriverName","PortName","Default","WorkOffline","PrinterStatus"});
            // The HashSet starts with the printer names WMI already reported, compared
            // case-insensitively. Every installed printer goes into result.Printers, but only
            // names not seen yet get a new finding. For example, if WMI listed "HP1" and Windows
            // returns "hp1", no second finding is added.
            try{var known=new HashSet<string>(result.Findings.Where(f=>f.Area=="Printers"&&f.Status=="Informatie").Select(f=>f.Name),StringComparer.OrdinalIgnoreCase);foreach(string n in PrinterSettings.InstalledPrinters){result.Printers.Add(n);if(known.Add(n))result.Add("Printers",n,"Informatie","Zichtbaar voor de huidige Windows-gebruiker.");}}
            catch(Exception ex){result.Add("Printers","Printerselectie","Niet vastgesteld",ex.Message);}
            try
            {
                // Unlike Query, this searcher sets no enumeration options.
                using(var s=new ManagementObjectSearcher("SELECT Name,DriverPath,InfName,Version FROM Win32_PrinterDriver"))
                using(var c=s.Get())
                    foreach(ManagementObject d in c)using(d)
                    {
                        string path=Val(d,"DriverPath"); string file="Niet uitleesbaar";
                        // If the file is missing or cannot be read, file keeps "Niet uitleesbaar".
                        // Errors are swallowed so that one driver cannot stop the loop. A null
                        // FileVersion shows up as an empty value.
                        try{if(File.Exists(path))file=FileVersionInfo.GetVersionInfo(path).FileVersion;}catch(Exception){}
                        result.Add("Printerdrivers",Val(d,"Name"),"Informatie","Bestand: "+path+"\nBestandsversie: "+file+"\nINF: "+Val(d,"InfName")+"\nDriver-modelversie: "+Val(d,"Version")+"\nGeen automatische bug- of certificeringsbeoordeling. Windows-gebruikerscontext kan printerselectie beïnvloeden.");
                    }
            }
            catch(Exception ex){result.Add("Printerdrivers","Inventarisatie","Niet vastgesteld",ex.Message);}
        }
        /// <summary>
        /// The existence check runs first, so a relative path that exists under the current
        /// directory passes it and is then rejected as not absolute. The GUID in "N" form gives
        /// every run its own folder, so the tests never touch files that were already there.
        /// </summary>
        static string NewTestDirectory(string root)
        {
            if(string.IsNullOrWhiteSpace(root)||!Directory.Exists(root))throw new DirectoryNotFoundException("Kies een bestaande testmap of share.");
            if(!Path.IsPathRooted(root))throw new ArgumentException("Een absoluut pad is vereist.");
            string directory=Path.Combine(Path.GetFullPath(root),"CalvaVia-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }
        /// <summary>
        /// Only the listed names are deleted, and deleting a missing file does not throw.
        /// Directory.Delete is not recursive, so any other file left in the folder makes it fail,
        /// and that failure is reported.
        /// </summary>
        static void Cleanup(Batch result,string directory,string[] names)
        {
            foreach(string n in names)
                try{File.Delete(Path.Combine(directory,n));}catch(Exception ex){result.Add("Opruimen",n,"Nader onderzoek nodig",directory+"\n"+ex.Message);}
            try{Directory.Delete(directory,false);}catch(Exception ex){result.Add("Opruimen","Testmap","Nader onderzoek nodig",directory+"\n"+ex.Message);}
        }
        static void Share(Batch result,string root)
        {
            string directory=NewTestDirectory(root);
            string file=Path.Combine(directory,"probe.bin");
            result.Add("Share","Testlocatie","Informatie",directory+"\nAlleen eigen testbestanden. Geen SMB-serverconfiguratie of certificering automatisch beoordeeld.");
            try
            {
                // A fixed seed gives the same 256 KiB of content on every run. Each of the 10
                // cycles times the create, the write, the flush to disk and the full read-back
                // with comparison together.
                byte[] data=new byte[256*1024];new Random(2027).NextBytes(data);var ms=new List<double>();
                for(int i=0;i<10;i++)
                {
                    var sw=Stopwatch.StartNew();
                    using(var w=new FileStream(file,FileMode.Create,FileAccess.ReadWrite,FileShare.None)){w.Write(data,0,data.Length);w.Flush(true);}
                    if(!File.ReadAllBytes(file).SequenceEqual(data))throw new IOException("Teruggelezen testgegevens wijken af.");
                    ms.Add(sw.Elapsed.TotalMilliseconds);
                }
                // For example, cycle times of 4.0 and 6.0 ms would be reported as "Gemiddeld 5.0
                // ms; maximum 6.0 ms".
                result.Add("Share","Schrijven en teruglezen","Geslaagd (momentopname)","10 × 256 KiB; inhoud vergeleken. Gemiddeld "+ms.Average().ToString("F1",CultureInfo.InvariantCulture)+" ms; maximum "+ms.Max().ToString("F1",CultureInfo.InvariantCulture)+" ms per schrijf/flush/leescyclus. Geen prestatienorm toegepast; cache-invloed is mogelijk.");
                // The file is renamed and then moved back, so later steps still find probe.bin.
                string renamed=Path.Combine(directory,"renamed.bin");File.Move(file,renamed);File.Move(renamed,file);result.Add("Share","Hernoemen","Geslaagd (momentopname)","Eigen testbestand hernoemd en teruggezet.");
                // FileShare.ReadWrite lets the probe open the file. The one-byte lock at offset 0
                // covers exactly the byte LockProbe writes, so only that lock should stop the
                // probe.
                using(var holder=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite))
                {
                    holder.Lock(0,1);
                    try
                    {
                        // The probe's Batch is judged only by its ProbeStatus, and its details are
                        // copied into this finding.
                        var blocked=Worker.Run(new Request{Kind="lock-probe",Path=file},CancellationToken.None,10000);
                        result.Add("Share","Bytevergrendeling tussen processen",blocked.ProbeStatus=="Geblokkeerd"?"Geslaagd (één client)":"Nader onderzoek nodig","Verwacht: schrijven door tweede proces geblokkeerd. Waargenomen: "+ProbeDetails(blocked));
                    }
                    finally{holder.Unlock(0,1);}
                }
                // This runs after the holder is closed, so the same probe is now expected to
                // write.
                var free=Worker.Run(new Request{Kind="lock-probe",Path=file},CancellationToken.None,10000);
                result.Add("Share","Vrijgave vergrendeling",free.ProbeStatus=="Geschreven"?"Geslaagd (één client)":"Nader onderzoek nodig","Verwacht: tweede proces kan schrijven na vrijgave. Waargenomen: "+ProbeDetails(free));
                result.Add("Share","Meerdere werkstations","Niet uitgevoerd","Voer aanvullende tests tussen werkstations uit. Deze test gebruikt één Windows-client en bewijst geen blijvende correctheid of Microsoft-certificering.");
            }
            finally{ Cleanup(result,directory,new[]{"probe.bin","renamed.bin"});}
        }
        /// <summary>
        /// A null status becomes the fallback text. All Details from the probe's Batch are joined,
        /// including a failure recorded by Run's catch.
        /// </summary>
        static string ProbeDetails(Batch batch)
        {
            return (batch.ProbeStatus ?? "Geen geldige waarneming")+". "+string.Join("; ",batch.Findings.Select(f=>f.Details));
        }
        static void LockProbe(Batch result,string path)
        {
            // Byte 99 is written at offset 0 and forced to disk with Flush(true), so a byte lock
            // on offset 0 held elsewhere surfaces as an IOException here.
            try{using(var s=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite)){s.Position=0;s.WriteByte(99);s.Flush(true);} result.ProbeStatus="Geschreven";}
            catch(IOException ex){ result.ProbeStatus=(ex.HResult&0xffff)==33?"Geblokkeerd":"Onbekende fout"; result.Add("Share","Tweede proces","Waarneming",ex.Message+" (Win32 "+(ex.HResult&0xffff)+")");}
        }
        /// <summary>
        /// The builder quotes the path, so spaces or semicolons in it do not break the connection
        /// string.
        /// </summary>
        static string ConnectionString(string path){return new OleDbConnectionStringBuilder{Provider="Microsoft.Jet.OLEDB.4.0",DataSource=path}.ConnectionString;}
        static void CreateJetDatabase(string path)
        {
            object catalog=null, connectionForCreate=null;
            try
            {
                // The true argument makes the lookup throw when ADOX.Catalog is not registered,
                // and Run reports that exception.
                Type type=Type.GetTypeFromProgID("ADOX.Catalog",true);
                catalog=Activator.CreateInstance(type);
                var builder=new OleDbConnectionStringBuilder{Provider="Microsoft.Jet.OLEDB.4.0",DataSource=path};
                builder["Jet OLEDB:Engine Type"]=5; // Jet 4.0 MDB.
                type.InvokeMember("Create",System.Reflection.BindingFlags.InvokeMethod,null,catalog,new object[]{builder.ConnectionString});
                // Closing the catalog's ActiveConnection lets the new MDB be opened next. The
                // finally block releases both COM wrappers even when Create fails.
                connectionForCreate=type.InvokeMember("ActiveConnection",System.Reflection.BindingFlags.GetProperty,null,catalog,null);
                if(connectionForCreate!=null)connectionForCreate.GetType().InvokeMember("Close",System.Reflection.BindingFlags.InvokeMethod,null,connectionForCreate,null);
            }
            finally{if(connectionForCreate!=null&&Marshal.IsComObject(connectionForCreate))Marshal.FinalReleaseComObject(connectionForCreate);if(catalog!=null&&Marshal.IsComObject(catalog))Marshal.FinalReleaseComObject(catalog);}
        }
        static void Jet(Batch result,string root)
        {
            string directory=NewTestDirectory(root);
            string database=Path.Combine(directory,"probe.mdb");
            result.Add("Jet","Testlocatie","Informatie",directory+"\nProvider: Microsoft.Jet.OLEDB.4.0; 32-bit. Geen productiedatabase geopend.");
            try
            {
                CreateJetDatabase(database);
                using(var c=new OleDbConnection(ConnectionString(database)))
                {
                    c.Open();
                    using(var create=c.CreateCommand()){create.CommandText="CREATE TABLE Probe (ID INTEGER CONSTRAINT PK_Probe PRIMARY KEY, Payload TEXT(100))";create.ExecuteNonQuery();}
                    // The base record is committed so that the next transaction has a row to hold.
                    using(var t=c.BeginTransaction())
                    using(var cmd=new OleDbCommand("INSERT INTO Probe (ID, Payload) VALUES (1, 'basis')",c,t))
                    {
                        cmd.ExecuteNonQuery();t.Commit();
                    }
                    // Closing, releasing the OLE DB pool and reopening means the LDB check below
                    // runs against a newly opened connection.
                    c.Close();
                    OleDbConnection.ReleaseObjectPool();
                    c.Open();
                    result.Add("Jet","Database en lockbestand",File.Exists(Path.ChangeExtension(database,".ldb"))?"Aangemaakt":"Lockbestand niet vastgesteld","Eigen MDB aangemaakt en geopend; testrecord geschreven. Aanwezigheid van LDB is geen volledige vergrendelingstest.");
                    using(var t=c.BeginTransaction())
                    using(var cmd=new OleDbCommand("UPDATE Probe SET Payload='vergrendeld' WHERE ID=1",c,t))
                    {
                        // The UPDATE runs inside an open transaction, so the row is held while the
                        // jet-probe tries to change the same record.
                        cmd.ExecuteNonQuery();
                        var blocked=Worker.Run(new Request{Kind="jet-probe",Path=database,Value="mag-niet-schrijven"},CancellationToken.None,12000);
                        result.Add("Jet","Gelijktijdige wijziging",blocked.ProbeStatus=="Geblokkeerd"?"Geslaagd (één client)":"Nader onderzoek nodig","Transactie houdt testrecord vast; tweede proces probeert hetzelfde record te wijzigen. "+ProbeDetails(blocked));
                        // The rollback puts Payload back to 'basis' before the second probe runs.
                        t.Rollback();
                    }
                }
                // A new GUID for each run means a matching read-back can only come from this
                // probe's write.
                string value=Guid.NewGuid().ToString("N");
                var free=Worker.Run(new Request{Kind="jet-probe",Path=database,Value=value},CancellationToken.None,12000);
                string stored;
                // The check uses a new connection opened after the first one has been disposed and
                // the pool released, so it sees what was stored rather than the state of that
                // earlier session.
                OleDbConnection.ReleaseObjectPool();
                using(var c2=new OleDbConnection(ConnectionString(database))){c2.Open();using(var cmd=new OleDbCommand("SELECT Payload FROM Probe WHERE ID=1",c2))stored=Convert.ToString(cmd.ExecuteScalar());}
                // The test passes only when both hold: the probe reports "Geschreven" and the
                // stored value equals the GUID.
                result.Add("Jet","Vrijgave en zichtbaarheid",free.ProbeStatus=="Geschreven"&&stored==value?"Geslaagd (één client)":"Nader onderzoek nodig","Tweede proces schrijft na vrijgave; nieuwe verbinding leest wijziging terug. "+ProbeDetails(free));
                result.Add("Jet","Reikwijdte","Informatie","Twee processen op één client. Geen test tussen werkstations, van applicatiemodellen, netwerkuitval of langdurige belasting. Geen bewijs van certificering.");
            }
            finally{OleDbConnection.ReleaseObjectPool();Cleanup(result,directory,new[]{"probe.mdb","probe.ldb"});}
        }
        static void JetProbe(Batch result,string path,string value)
        {
            try
            {
                using(var c=new OleDbConnection(ConnectionString(path)))
                {
                    c.Open();
                    // OLE DB binds "?" by position, so the name "@value" does not affect the
                    // binding.
                    using(var cmd=new OleDbCommand("UPDATE Probe SET Payload=? WHERE ID=1",c))
                    {
                        cmd.Parameters.AddWithValue("@value",value);
                        int rows=cmd.ExecuteNonQuery();
                        // This IOException is not caught here. It reaches Run's catch and leaves
                        // ProbeStatus null, which ProbeDetails then reports as "Geen geldige
                        // waarneming".
                        if(rows!=1)throw new IOException("Testrecord ontbreekt.");
                    }
                }
                result.ProbeStatus="Geschreven";
            }
            catch(OleDbException ex)
            {
                var errors=ex.Errors.Cast<OleDbError>().ToArray();
                // Both NativeError and SQLState are checked against the same three codes. A match
                // in any error of the collection counts as blocked.
                bool locked=errors.Any(e=>e.NativeError==3260||e.NativeError==3188||e.NativeError==3218||e.SQLState=="3260"||e.SQLState=="3188"||e.SQLState=="3218");
                result.ProbeStatus=locked?"Geblokkeerd":"Onbekende fout";
                result.Add("Jet","Tweede proces","Waarneming",string.Join("; ",errors.Select(e=>e.NativeError+" (SQLState "+e.SQLState+"): "+e.Message)));
            }
        }
    }
}
