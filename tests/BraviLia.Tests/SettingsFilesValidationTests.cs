/*
 * Checks how the settings loaders treat their XML files. WriteBroken copies an embedded resource
 * to a fresh temporary file with one substring swapped, the loader under test reads that file, and
 * AssertReplaced then requires the file to match the embedded text again, with exactly one .bad
 * copy beside it. Each rule case swaps in a value that breaks a rule and expects the embedded
 * values back. The valid case swaps in an allowed value and expects it to be read, with no .bad
 * file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BraviLia.Tests
{
    /// <summary>
    /// The start's three data files: a file that breaks a rule is kept as a .bad copy and replaced
    /// from the embedded copy; a valid file is read as it is.
    /// </summary>
    [Collection("AddIn")]
    public class SettingsFilesValidationTests
    {
        static string Embedded(string name)
        {
            // Resources carry the BraviLia.SignObjects prefix, so
            // "SignState.SignStateSymbology.xml" is read from
            // BraviLia.SignObjects.SignState.SignStateSymbology.xml.
            using (var stream = typeof(SignsApp).Assembly.GetManifestResourceStream("BraviLia.SignObjects." + name))
                return new StreamReader(stream).ReadToEnd();
        }

        static string WriteBroken(string resource, string from, string to)
        {
            string text = Embedded(resource);
            // Fails the test if the embedded text no longer holds the substring, since Replace
            // would otherwise write an unchanged, valid file.
            Assert.Contains(from, text);
            // A new GUID folder for each call keeps each test's file, and the .bad copies counted
            // later, apart from every other run.
            string file = Path.Combine(Path.GetTempPath(), "BraviLia.Tests", Guid.NewGuid().ToString("N"), Path.GetFileName(resource.Replace('.', '/')) + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text.Replace(from, to));
            return file;
        }

        static void AssertReplaced(string resource, string file)
        {
            Assert.Equal(Embedded(resource), File.ReadAllText(file));
            // Exactly one .bad copy must sit beside the file; the wildcard matches whatever the
            // loader puts between .bad and .xml.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + ".bad.*.xml"));
        }

        [Theory]
        [InlineData("name=\"EXISTING\"", "name=\"proposed\"")]    // names are unique ignoring case
        [InlineData("key=\"2\"", "key=\"0\"")]                     // key above zero
        [InlineData("key=\"2\"", "key=\"300\"")]                   // key is a byte: the file does not load
        [InlineData("<PostLayer>Sign_Post_Existing</PostLayer>", "<PostLayer> </PostLayer>")]
        public void SignStatesRejectsABrokenRule(string from, string to)
        {
            const string resource = "SignState.SignStateSymbology.xml";
            string file = WriteBroken(resource, from, to);
            SignStates states = SignStates.LoadFromFile(file);
            // The names expected are those of the embedded copy, which shows the load fell back to
            // it rather than reading the broken file.
            Assert.Equal(new[] { "PROPOSED", "EXISTING" }, states.States.Select(s => s.name));
            AssertReplaced(resource, file);
        }

        [Fact]
        public void SignStatesKeepsAValidFile()
        {
            string file = WriteBroken("SignState.SignStateSymbology.xml", "<PayItemDefault>700-1-60</PayItemDefault>", "<PayItemDefault>700-9-99</PayItemDefault>");
            // States[1] is the second state; its edited pay item shows the file was read as
            // written.
            Assert.Equal("700-9-99", SignStates.LoadFromFile(file).States[1].PayItemDefault);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file), "*.bad.*"));
        }

        [Theory]
        [InlineData("state=\"EXISTING\"", "state=\"proposed\"")]   // states are unique ignoring case
        [InlineData("option=\"Relocate\"", "option=\"\"")]        // every attribute is required
        public void SignPostDefaultsRejectsABrokenRule(string from, string to)
        {
            const string resource = "Post.SignPostDefaults.xml";
            string file = WriteBroken(resource, from, to);
            Assert.Equal(new[] { "PROPOSED", "EXISTING" }, SignPostDefaults.LoadFromFile(file).Posts.Select(p => p.state));
            AssertReplaced(resource, file);
        }

        [Theory]
        [InlineData("<userTwist>false</userTwist>", "<userTwist>False</userTwist>")]   // booleans in lower case
        [InlineData("<userTwist>false</userTwist>", "")]                                // every boolean present
        [InlineData("<userBrowse>Sign Assemblies\\</userBrowse>", "<userBrowse></userBrowse>")]
        public void GeneralSettingsRejectsABrokenRule(string from, string to)
        {
            const string resource = "General.SettingsDefault.xml";
            string file = WriteBroken(resource, from, to);
            // Whichever rule is broken, userBrowse comes back as the embedded value, which is the
            // value the third case empties.
            Assert.Equal("Sign Assemblies\\", GeneralSettings.LoadFromFile(file).userBrowse);
            AssertReplaced(resource, file);
        }
    }
}
