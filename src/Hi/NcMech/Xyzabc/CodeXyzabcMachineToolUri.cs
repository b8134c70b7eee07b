/*
 * Points from XML to a machine tool kept in its own file: the element's text is a path relative to
 * the base directory, and an IsEncrypted attribute selects the file format. Building from XML
 * loads that file at once. SaveToUri writes the tool as plain XML or encrypts it with AES, storing
 * the IV ahead of the ciphertext, and LoadFromUri reads either form back. MakeXmlSource writes
 * only the reference, so the tool file changes only through SaveToUri.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using TalvoVan;

namespace Hi.NcMech.Xyzabc;

public class CodeXyzabcMachineToolUri : IGetCodeXyzabcMachineTool, IMakeXmlSource, IUriGetter {
    public static void Reg( XFactory? factory=null ) {
        factory ??= XFactory.Default;
        CodeXyzabcMachineTool.Reg(factory);
        factory.Generators.TryAdd(XName, ( src, baseDirectory, relFile, progress, res ) => new CodeXyzabcMachineToolUri(src, baseDirectory, progress, res));
        factory.Generators.TryAdd(TypeNames.CodeXyzabcMachineToolUri, ( src, baseDirectory, relFile, progress, res ) => new CodeXyzabcMachineToolUri(src, baseDirectory, progress, res));
    }

    private CodeXyzabcMachineToolUri() { }

    public CodeXyzabcMachineToolUri( string uri, CodeXyzabcMachineTool data ) {
        this.mUri = uri;
        this.MachineTool = data;
    }

    private CodeXyzabcMachineTool? machineTool;
    public CodeXyzabcMachineTool? MachineTool { get => machineTool; private set => machineTool = value; }

    public void SaveToUri( string baseDirectory ) {
        // A null base directory leaves the Uri as given, so a relative Uri then resolves against
        // the process's current directory.
        string path = Path.Combine(baseDirectory ?? "", this.Uri);
        if ( IsEncrypted ) {
            using ( FileStream fs = new FileStream(path, FileMode.Create) ) {
                using ( Aes aesAlg = Aes.Create() ) {
                    aesAlg.Key = this.GetKey();
                    // The IV that Aes.Create generated is written unencrypted at the start of the
                    // file, and LoadFromUri reads back exactly that many bytes before decrypting.
                    fs.Write(aesAlg.IV);
                    using ( CryptoStream cs = new CryptoStream(fs, aesAlg.CreateEncryptor(), CryptoStreamMode.Write) ) {
                        // Disposing the writer closes the CryptoStream, which writes the final
                        // padded block before the file is closed.
                        using ( StreamWriter sw = new StreamWriter(cs) ) {
                            var src = this.MachineTool?.MakeXmlSource(baseDirectory, null, false);
                            if ( src == null )
                                return;
                            src.Save(sw);
                        }
                    }
                }
            }
        } else {
            var src = this.MachineTool?.MakeXmlSource(baseDirectory, null, false);
            if ( src == null )
                return;
            src.Save(path);
        }
    }

    public void LoadFromUri( string baseDirectory, IProgress<IMessage> progress, object[] res ) {
        string path = Path.Combine(baseDirectory ?? "", this.Uri);
        if ( IsEncrypted ) {
            using ( FileStream fs = new FileStream(path, FileMode.Open) ) {
                using ( Aes aesAlg = Aes.Create() ) {
                    aesAlg.Key = this.GetKey();
                    byte[] iv = new byte[aesAlg.IV.Length];
                    // A file shorter than the IV makes ReadExactly throw EndOfStreamException.
                    fs.ReadExactly(iv);
                    aesAlg.IV = iv;
                    using ( CryptoStream cs = new CryptoStream(fs, aesAlg.CreateDecryptor(), CryptoStreamMode.Read) ) {
                        using ( StreamReader sr = new StreamReader(cs) ) {
                            var xyzabc = XElement.Load(sr);
                            // The encrypted branch calls the constructor directly, whereas the
                            // plain branch goes through XFactory.Gen and also passes res.
                            this.MachineTool =
                                new CodeXyzabcMachineTool(xyzabc, baseDirectory, progress);
                        }
                    }
                }
            }
        } else {
            var xyzabc = XElement.Load(path);
            this.MachineTool = XFactory.Gen<CodeXyzabcMachineTool>(xyzabc, baseDirectory, progress, true, res);
        }
    }

    public static string XName => TypeNames.CodeXyzabcMachineToolUri;

    public CodeXyzabcMachineToolUri( XElement src, string baseDirectory, IProgress<IMessage> progress, object[] res ) {
        // IsEncrypted is read before loading because LoadFromUri branches on it; without the
        // attribute it stays false and the file is read as plain XML.
        if ( src.Attribute(TypeNames.IsEncrypted) != null ) {
            this.IsEncrypted = bool.Parse(src.Attribute(TypeNames.IsEncrypted)!.Value);
        }
        this.mUri = src.Value;
        LoadFromUri(baseDirectory, progress, res);
    }


    /// <summary>
    /// Only the encryption flag and the path are written, not the machine tool itself.
    /// </summary>
    public XElement MakeXmlSource( string? baseDirectory, string? relFile, bool exhibitionOnly ) {
        return new XElement(XName,
                            new XAttribute(TypeNames.IsEncrypted, this.IsEncrypted),
                            Uri);
    }

    /// <summary>
    /// 用来编码的种子
    /// </summary>
    private byte[] GetKey() {
        return Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
    }

    #region PropField
    private string mUri;
    private bool isEncrypted;

    public string Uri { get => mUri; }
    public bool IsEncrypted { get => isEncrypted; set => isEncrypted = value; }
    #endregion

    public CodeXyzabcMachineTool GetXyzabcMachineTool() => MachineTool!;
    public TalvoVan.IMachiningChain GetMachiningChain() => this.MachineTool!;
}

public interface IGetCodeXyzabcMachineTool {
    CodeXyzabcMachineTool GetXyzabcMachineTool();
}
