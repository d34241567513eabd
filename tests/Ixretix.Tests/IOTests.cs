using System;
using System.Collections.Generic;
using System.IO;
using Ixretix.IO;
using NUnit.Framework;

namespace Ixretix.Tests
{
    [TestFixture]
    public class IOTests
    {
        [Test]
        public void TempFilesAreMadeAndDeletedInTheirSubfolder()
        {
            TEMPFILES temp = new TEMPFILES("IOTests");
            string keep = temp.TempFileName("txt", true);
            string drop = temp.TempFileName("tif", true);
            Assert.That(Path.GetDirectoryName(keep), Is.EqualTo(temp.GetTempPath()));
            StringAssert.StartsWith("S9", Path.GetFileName(keep));
            StringAssert.EndsWith(".txt", keep);
            Assert.That(temp.FileExists(Path.GetFileName(drop)), Is.True);

            Assert.That(temp.DeleteTempFiles(new[] { Path.GetFileName(keep) }), Is.True);
            Assert.That(File.Exists(keep), Is.True);
            Assert.That(File.Exists(drop), Is.False);
            Assert.That(temp.DeleteTempFolder("IOTests"), Is.True);
            Assert.That(Directory.Exists(temp.GetTempPath()), Is.False);
        }

        [Test]
        public void FileNameValidity()
        {
            TEMPFILES temp = new TEMPFILES();
            Assert.That(temp.ContainsInvalidCharacters("report.pdf"), Is.False);
            Assert.That(temp.ContainsInvalidCharacters("rep/ort.pdf"), Is.True);
            Assert.That(temp.ReplaceInvalidCharacters("rep/ort\0.pdf", "_"), Is.EqualTo("rep_ort_.pdf"));
        }

        [Test]
        public void ErrorLogAppendsToTheProductFolder()
        {
            string message = "test entry " + Guid.NewGuid();
            Assert.That(new LOGERRORMESSAGES().WriteToErrorFile(message), Is.EqualTo(0));
            string log = Path.Combine(new SETTINGS().LocalSettingsDirectory, "ErrorLog.txt");
            StringAssert.Contains(message, File.ReadAllText(log));
        }

        [Test]
        public void XmlSettingsFileKeepsValuesAndAttributes()
        {
            SETTINGS settings = new SETTINGS("Ixretix Tests", "Settings " + Guid.NewGuid().ToString("N"));
            string path = settings.CreateApplicationSettingsFile("app", new Dictionary<string, string> { { "Api Url", "http://127.0.0.1" } });
            Assert.That(path, Is.EqualTo(Path.Combine(settings.LocalSettingsDirectory, "app.config")));
            Assert.That(settings.GetSetting(path, "Api Url"), Is.EqualTo("http://127.0.0.1"));

            Assert.That(settings.SetSetting(path, "MySettings", "Api Url", "http://localhost"), Is.EqualTo(0));
            Assert.That(settings.SetSettingAttribute(path, "MySettings", "Folder", "path", "/tmp"), Is.EqualTo(0));
            Assert.That(settings.GetSetting(path, "Api_Url"), Is.EqualTo("http://localhost"));
            Assert.That(settings.GetSettingAttribute(path, "Folder", "path"), Is.EqualTo("/tmp"));

            Assert.That(settings.GetSetting(path, "Missing"), Is.EqualTo("ERROR getting Missing"));
            Assert.That(settings.GetSetting(path + ".none", "Api Url"), Is.EqualTo("ERROR getting Api Url"));
            Assert.That(settings.CreateXmlDoc(path, "MySettings"), Is.EqualTo(-2));
            Directory.Delete(settings.LocalSettingsDirectory, true);
        }
    }
}
