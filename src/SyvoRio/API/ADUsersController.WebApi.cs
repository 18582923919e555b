/*
 * Serves directory snapshot text files to callers that present a shared key in the URL, and checks
 * domain credentials on request. Each read route builds a path under the machine-level Temp folder
 * and hashes the file with SHA-256. It returns the file's content only when the uppercased hex
 * digest equals a value stored in the registry. The update route first reads a companion flag file
 * and returns the snapshot only when that flag is "1". Caught failures are appended to Log.txt in
 * the folder named by the INsdir registry value and answered with a short error string in a 200
 * response.
 */
using Microsoft.Win32;
using System;
using System.Deployment.Internal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Http;
using System.IO;
using System.Text;


namespace SyvoRio.API
{
    /// <summary>
    /// The {key} segment of every route binds to the key parameter of each action, so GET
    /// api/abc/activeusers calls GetActiveUsers with key "abc". Each action compares it with the
    /// directoryKey setting and answers "Hatali Parametre" on a mismatch.
    /// </summary>
    [RoutePrefix("api/{key}")]
    public class ADUsersController : ApiController
    {
        /// <summary>
        /// Writes each byte as two lowercase hex digits, so {0x0A, 0xFF} gives "0aff" and a 32-byte
        /// SHA-256 digest gives 64 characters; an empty array gives an empty string. Callers
        /// uppercase the result before comparing it with the registry hashes.
        /// </summary>
        public static string BytesToString(byte[] bytes)
        {
            string result = "";
            foreach (byte b in bytes) result += b.ToString("x2");
            return result;
        }

        /// <summary>Throws when a snapshot file no longer matches the hash stored in the registry under regName.</summary>
        static void CheckHash(string fileDir, string regName)
        {
            // The digest from Common.Sha256Hex is uppercased and must equal the registry value
            // exactly, so a value stored in lowercase never matches. The throw is caught by
            // GetUpdate's handlers, which log it and answer "hata".
            if (Common.Sha256Hex(fileDir).ToUpper() != Common.RegValue(regName))
                throw new InvalidDataException(fileDir + " does not match its hash " + regName);
        }

        [Route("activeusers")]
        public string GetActiveUsers(string key)
        {
            // An ordinal, case-sensitive string comparison; any other key skips all file and
            // registry access.
            if (key == Properties.Settings.Default.directoryKey)
            {
                string requestContent;

                // The expected hash is read before the try, so an exception from Common.RegValue
                // leaves the action without being logged below.
                string uhash = Common.RegValue("uhash");
                string filecheck;
                try
                {

                    // Reads the machine-level TEMP variable, not the process's own, so every
                    // worker process resolves the same folder. If it is not set the result is
                    // null, the Replace below throws, and the catch logs it and answers "Hata".
                    var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);

                    // Normalises separators and guarantees exactly one trailing slash:
                    // "C:\Windows\Temp\" and "C:\Windows\Temp" both become "C:/Windows/Temp/".
                    workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                    var fileDir = workingDirectory + "ObvelorSSO/output.txt";


                    // The digest covers the raw bytes of the file. The file is then opened a
                    // second time to read it, so the text returned is whatever the file holds at
                    // that second read.
                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(fileDir))
                        {
                            filecheck = BytesToString(mySHA256.ComputeHash(fileStream));
                        }
                    }

                    // The lowercase hex from BytesToString is uppercased, so the uhash registry
                    // value must hold the digest as 64 uppercase hex digits. Any other value
                    // answers "Hatali Dosya" instead of the content.
                    if (filecheck.ToUpper() == uhash)
                    {
                        FileStream fileStream2 = File.OpenRead(fileDir);
                        // Byte-order-mark detection is off, so every byte of the file is decoded
                        // as ISO-8859-9, one character per byte.
                        requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream2.Close();
                    }
                    else
                    {
                        requestContent = "Hatali Dosya";
                    }

                    return requestContent;
                }
                catch (Exception ex)
                {
                    // "Log.txt" is appended with no separator, so INsdir must end with one:
                    // "C:\App\" gives "C:/App/Log.txt". An exception thrown while logging is not
                    // caught and leaves the action.
                    var insDir = Common.RegValue("INsdir");
                    insDir = insDir.Replace("\\", @"/");
                    var path = insDir + "Log.txt";
                    StreamWriter stream = File.AppendText(path);
                    stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                    stream.Close();
                    requestContent = "Hata";
                    return requestContent;
                }
            }
            return "Hatali Parametre";
        }

        /// <summary>
        /// Same flow as GetActiveUsers, for allusers.txt checked against the auhash registry value.
        /// </summary>
        [Route("allusers")]
        public string GetAllUsers(string key)
        {
            if (key == Properties.Settings.Default.directoryKey)
            {
                string requestContent;

                string auhash = Common.RegValue("auhash");
                string filecheck;
                try
                {
                    var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);

                    workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                    var fileDir = workingDirectory + "ObvelorSSO/allusers.txt";

                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(fileDir))
                        {
                            filecheck = BytesToString(mySHA256.ComputeHash(fileStream));
                        }
                    }

                    if (filecheck.ToUpper() == auhash)
                    {
                        FileStream fileStream2 = File.OpenRead(fileDir);
                        requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream2.Close();
                    }
                    else
                    {
                        requestContent = "Hatali Dosya";
                    }
                    return requestContent;
                }
                catch (Exception ex)
                {
                    var insDir = Common.RegValue("INsdir");
                    insDir = insDir.Replace("\\", @"/");
                    var path = insDir + "Log.txt";
                    StreamWriter stream = File.AppendText(path);
                    stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                    stream.Close();
                    requestContent = "Hata";
                    return requestContent;
                }
            }
            return "Hatali Parametre";
        }

        /// <summary>
        /// Same flow as GetActiveUsers, for allgroups.txt checked against the aghash registry
        /// value.
        /// </summary>
        [Route("allgroups")]
        public string GetAllGroups(string key)
        {
            if (key == Properties.Settings.Default.directoryKey)
            {
                string requestContent;

                string aghash = Common.RegValue("aghash");
                string filecheck;
                try
                {
                    var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);

                    workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                    var fileDir = workingDirectory + "ObvelorSSO/allgroups.txt";

                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(fileDir))
                        {
                            filecheck = BytesToString(mySHA256.ComputeHash(fileStream));
                        }
                    }

                    if (filecheck.ToUpper() == aghash)
                    {
                        FileStream fileStream2 = File.OpenRead(fileDir);
                        requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream2.Close();
                    }
                    else
                    {
                        requestContent = "Hatali Dosya";
                    }
                    return requestContent;
                }
                catch (Exception ex)
                {
                    var insDir = Common.RegValue("INsdir");
                    insDir = insDir.Replace("\\", @"/");
                    var path = insDir + "Log.txt";
                    StreamWriter stream = File.AppendText(path);
                    stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                    stream.Close();
                    requestContent = "Hata";
                    return requestContent;
                }
            }
            return "Hatali Parametre";
        }

        /// <summary>
        /// Same flow as GetActiveUsers, for output_groups.txt checked against the ghash registry
        /// value.
        /// </summary>
        [Route("groups")]
        public string GetGroups(string key)
        {
            if (key == Properties.Settings.Default.directoryKey)
            {
                string requestContent;

                string ghash = Common.RegValue("ghash");
                string filecheck;
                try
                {
                    var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);

                    workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                    var fileDir = workingDirectory + "ObvelorSSO/output_groups.txt";

                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(fileDir))
                        {
                            filecheck = BytesToString(mySHA256.ComputeHash(fileStream));
                        }
                    }

                    if (filecheck.ToUpper() == ghash)
                    {
                        FileStream fileStream2 = File.OpenRead(fileDir);
                        requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream2.Close();
                    }
                    else
                    {
                        requestContent = "Hatali Dosya";
                    }
                    return requestContent;
                }
                catch (Exception ex)
                {
                    var insDir = Common.RegValue("INsdir");
                    insDir = insDir.Replace("\\", @"/");
                    var path = insDir + "Log.txt";
                    StreamWriter stream = File.AppendText(path);
                    stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                    stream.Close();
                    requestContent = "Hata";
                    return requestContent;
                }
            }
            return "Hatali Parametre";
        }

        /// <summary>
        /// Same flow as GetActiveUsers, for group_members.txt checked against the gmhash registry
        /// value.
        /// </summary>
        [Route("groupmembers")]
        public string GetGroupMembers(string key)
        {
            if (key == Properties.Settings.Default.directoryKey)
            {
                string requestContent;

                string gmhash = Common.RegValue("gmhash");
                string filecheck;
                try
                {
                    var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);

                    workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                    var fileDir = workingDirectory + "ObvelorSSO/group_members.txt";

                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream fileStream = File.OpenRead(fileDir))
                        {
                            filecheck = BytesToString(mySHA256.ComputeHash(fileStream));
                        }
                    }

                    if (filecheck.ToUpper() == gmhash)
                    {
                        FileStream fileStream2 = File.OpenRead(fileDir);
                        requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream2.Close();
                    }
                    else
                    {
                        // Unlike the other snapshot routes, a hash mismatch here answers "Hata".
                        // That is the same text the catch block below returns, so a caller cannot
                        // tell a mismatch from a failure.
                        requestContent = "Hata";
                    }
                    return requestContent;
                }
                catch (Exception ex)
                {
                    var insDir = Common.RegValue("INsdir");
                    insDir = insDir.Replace("\\", @"/");
                    var path = insDir + "Log.txt";
                    StreamWriter stream = File.AppendText(path);
                    stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                    stream.Close();
                    requestContent = "Hata";
                    return requestContent;
                }
            }
            return "Hatali Parametre";
        }

        [Route("update/{name}")]
        public string GetUpdate(string key, string name)
        {
            if (key == Properties.Settings.Default.directoryKey)
            {
                string requestContent;
                // The name picks a flag file, a snapshot and a registry hash. "allusers" uses
                // allusers_up.txt, allusers.txt and auhash; "allgroups" uses allgroups_up.txt,
                // allgroups.txt and aghash; "groupmembers" uses group_members_up.txt,
                // group_members.txt and gmhash; "activeusers" uses output_up.txt, output.txt and
                // uhash; "groups" uses output_groups_up.txt, output_groups.txt and ghash. Names
                // are matched case-sensitively.
                if (name == "allusers")
                {
                    try
                    {
                        var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);


                        workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                        var fileDir2 = workingDirectory + "ObvelorSSO/allusers_up.txt";

                        // A missing flag file throws FileNotFoundException, which the catch logs
                        // and answers with lowercase "hata".
                        FileStream fileStream = File.OpenRead(fileDir2);
                        requestContent = new StreamReader(fileStream, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream.Close();

                        // Trim lets a flag file holding "1" followed by a newline still count. Any
                        // other content, an empty file included, answers "NOCHANGE". This code
                        // never rewrites the flag, so while it holds "1" every call returns the
                        // full snapshot.
                        requestContent = requestContent.Trim();

                        if (requestContent == "1")
                        {
                            var fileDir = workingDirectory + "ObvelorSSO/allusers.txt";
                            // Here a hash mismatch throws instead of answering "Hatali Dosya", so
                            // it is logged and the caller gets lowercase "hata".
                            CheckHash(fileDir, "auhash");
                            FileStream fileStream2 = File.OpenRead(fileDir);
                            requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                            fileStream2.Close();
                        }
                        else
                        {
                            requestContent = "NOCHANGE";
                        }
                        return requestContent;
                    }
                    catch (Exception ex)
                    {
                        var insDir = Common.RegValue("INsdir");
                        insDir = insDir.Replace("\\", @"/");
                        var path = insDir + "Log.txt";
                        StreamWriter stream = File.AppendText(path);
                        stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                        stream.Close();
                        requestContent = "hata";
                        return requestContent;
                    }
                }
                else if (name == "allgroups")
                {
                    try
                    {
                        var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);


                        workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                        var fileDir2 = workingDirectory + "ObvelorSSO/allgroups_up.txt";

                        FileStream fileStream = File.OpenRead(fileDir2);
                        requestContent = new StreamReader(fileStream, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream.Close();

                        requestContent = requestContent.Trim();

                        if (requestContent == "1")
                        {
                            var fileDir = workingDirectory + "ObvelorSSO/allgroups.txt";
                            CheckHash(fileDir, "aghash");
                            FileStream fileStream2 = File.OpenRead(fileDir);
                            requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                            fileStream2.Close();
                        }
                        else
                        {
                            requestContent = "NOCHANGE";
                        }
                        return requestContent;
                    }
                    catch (Exception ex)
                    {
                        var insDir = Common.RegValue("INsdir");
                        insDir = insDir.Replace("\\", @"/");
                        var path = insDir + "Log.txt";
                        StreamWriter stream = File.AppendText(path);
                        stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                        stream.Close();
                        requestContent = "hata";
                        return requestContent;
                    }
                }
                else if (name == "groupmembers")
                {
                    try
                    {
                        var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);


                        workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                        var fileDir2 = workingDirectory + "ObvelorSSO/group_members_up.txt";

                        FileStream fileStream = File.OpenRead(fileDir2);
                        requestContent = new StreamReader(fileStream, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream.Close();

                        requestContent = requestContent.Trim();

                        if (requestContent == "1")
                        {
                            var fileDir = workingDirectory + "ObvelorSSO/group_members.txt";
                            CheckHash(fileDir, "gmhash");
                            FileStream fileStream2 = File.OpenRead(fileDir);
                            requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                            fileStream2.Close();
                        }
                        else
                        {
                            requestContent = "NOCHANGE";
                        }
                        return requestContent;
                    }
                    catch (Exception ex)
                    {
                        var insDir = Common.RegValue("INsdir");
                        insDir = insDir.Replace("\\", @"/");
                        var path = insDir + "Log.txt";
                        StreamWriter stream = File.AppendText(path);
                        stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                        stream.Close();
                        requestContent = "hata";
                        return requestContent;
                    }
                }
                else if (name == "activeusers")
                {
                    try
                    {
                        var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);


                        workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                        var fileDir2 = workingDirectory + "ObvelorSSO/output_up.txt";

                        FileStream fileStream = File.OpenRead(fileDir2);
                        requestContent = new StreamReader(fileStream, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream.Close();

                        requestContent = requestContent.Trim();

                        if (requestContent == "1")
                        {
                            var fileDir = workingDirectory + "ObvelorSSO/output.txt";
                            CheckHash(fileDir, "uhash");
                            FileStream fileStream2 = File.OpenRead(fileDir);
                            requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                            fileStream2.Close();
                        }
                        else
                        {
                            requestContent = "NOCHANGE";
                        }
                        return requestContent;
                    }
                    catch (Exception ex)
                    {
                        var insDir = Common.RegValue("INsdir");
                        insDir = insDir.Replace("\\", @"/");
                        var path = insDir + "Log.txt";
                        StreamWriter stream = File.AppendText(path);
                        stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                        stream.Close();
                        requestContent = "hata";
                        return requestContent;
                    }
                }
                else if (name == "groups")
                {
                    try
                    {
                        var workingDirectory = Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.Machine);


                        workingDirectory = workingDirectory.Replace("\\", @"/").TrimEnd('/') + "/";

                        var fileDir2 = workingDirectory + "ObvelorSSO/output_groups_up.txt";

                        FileStream fileStream = File.OpenRead(fileDir2);
                        requestContent = new StreamReader(fileStream, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                        fileStream.Close();

                        requestContent = requestContent.Trim();

                        if (requestContent == "1")
                        {
                            var fileDir = workingDirectory + "ObvelorSSO/output_groups.txt";
                            CheckHash(fileDir, "ghash");
                            FileStream fileStream2 = File.OpenRead(fileDir);
                            requestContent = new StreamReader(fileStream2, Encoding.GetEncoding("iso-8859-9"), false).ReadToEnd();
                            fileStream2.Close();
                        }
                        else
                        {
                            requestContent = "NOCHANGE";
                        }
                        return requestContent;
                    }
                    catch (Exception ex)
                    {
                        var insDir = Common.RegValue("INsdir");
                        insDir = insDir.Replace("\\", @"/");
                        var path = insDir + "Log.txt";
                        StreamWriter stream = File.AppendText(path);
                        stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                        stream.Close();
                        requestContent = "hata";
                        return requestContent;
                    }
                }
                else
                {
                    // Reached for any name outside the five above, including one that differs only
                    // in case.
                    return "Hatali Parametre";
                }
            }
            return "Hatali Parametre";
        }

        /// <summary>
        /// Body of a control request, filled by the Web API media formatter from the POST body; an
        /// empty body leaves the data parameter null.
        /// </summary>
        public class SteamData
        {
            public string User { get; set; }
            public string Pass { get; set; }
            public string Domain { get; set; }
        }

        [HttpPost]
        [Route("control")]
        public HttpResponseMessage GetControl(string key, [FromBody] SteamData data)
        {
            // User and Pass must be non-empty, but Domain is rejected only when it is the empty
            // string, so a null Domain goes on to PrincipalContext.
            if (key == Properties.Settings.Default.directoryKey && data != null && !string.IsNullOrEmpty(data.User) && !string.IsNullOrEmpty(data.Pass) && data.Domain != "")
            {
                bool valid = false;


                try
                {
                    // The context is disposed right after the single check. ValidateCredentials
                    // gives false for a wrong user name or password. Anything that throws, such as
                    // an unreachable domain, is logged below and leaves valid false.
                    using (PrincipalContext context = new PrincipalContext(ContextType.Domain, data.Domain))
                    {
                        valid = context.ValidateCredentials(data.User, data.Pass);
                    }
                }
                catch (Exception ex)
                {
                    var insDir = Common.RegValue("INsdir");
                    insDir = insDir.Replace("\\", @"/");
                    var path = insDir + "Log.txt";
                    StreamWriter stream = File.AppendText(path);
                    stream.WriteLine(System.DateTime.Now.ToString() + " " + "Error: " + ex.ToString());
                    stream.Close();
                }

                // Always 200 OK with "True" or "False" from bool.ToString, so callers must read
                // the body, not the status, to learn the outcome.
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(valid.ToString()) };
            }
            else
            {
                // A bad key or missing fields also come back as 200, with "Hatali Parametre" in
                // the body.
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("Hatali Parametre") };
            }
        }
    }
}
