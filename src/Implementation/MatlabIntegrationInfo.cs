/*
 * Keeps links between installation set roots and MATLAB roots, plus user-added roots, both in
 * memory and in an XML file under the common application data folder. It combines these with roots
 * and sets found on the machine through the registry, an optional custom-sets XML file and a local
 * query. Initialize or TryInitialize must run first: it loads the file (writing an empty one if it
 * does not exist), rebuilds the detected roots and installation sets, drops links whose root is no
 * longer known, and probes write access. Most query and change members call VerifyInitialized and
 * throw until then. Changes stay in memory until SaveChanges rewrites the whole file, after
 * pruning links that an exclusive installation set kind may not share. Start-up failures are kept
 * as an error code and message for IsProperlyInitialized, and folders and files it creates get a
 * Modify rule for the Everyone group.
 */
namespace torneTec.Common.Matlab.Implementation
{
#region using directives
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;
using System.Xml.Linq;

using Microsoft.Win32;

using torneTec.Common.Matlab.Properties;
using torneTec.Common.Matlab.Utils;
#endregion // using directives

/// <summary>
/// Class responsible to store the MATLAB integration information in the public torneTec folder.
/// Furthermore it is also capable to read all torneTec software installations and detect available MATLAB installations.
/// </summary>
public class MatlabIntegrationInfo : IMatlabIntegrationInfo
{
  /// <summary>
  /// Set to true by InternalInitialize once the file has been read, and never set back to false;
  /// VerifyInitialized throws until then.
  /// </summary>
  private bool initialized;
  /// <summary>
  /// Error code reported by IsProperlyInitialized, where it outranks the not-initialized state. A
  /// start-up that reached initialized but failed later, for example on the write-access probe,
  /// therefore still reports as not properly initialized. It is reset to None at the start of each
  /// InternalInitialize and Clear.
  /// </summary>
  private MatlabIntegrationErrorCode fileErrorCode;
  private string fileErrorMessage = string.Empty;
  /// <summary>
  /// Installation set roots rebuilt by ReaddSPACEInstallations on each initialization from the
  /// registry and the custom installation sets file; never persisted, and entries are not
  /// deduplicated.
  /// </summary>
  private readonly List<string> installationSets = new List<string>();
  /// <summary>
  /// Roots reported by the local query for both platforms; replaced on each initialization and
  /// never written by SaveChanges.
  /// </summary>
  private readonly List<string> matlabInstallations = new List<string>();
  /// <summary>
  /// Roots added by the user; loaded from and saved to the serialization file, and listed ahead of
  /// the detected roots by GetMatlabInstallations.
  /// </summary>
  private readonly List<string> customMatlabInstallations = new List<string>();
  /// <summary>
  /// Persisted links of an installation set root, a MATLAB root and a preferred flag;
  /// AddInstallationPair keeps at most one link per case-insensitive pair of strings.
  /// </summary>
  private readonly List<MatlabTornetecInstallationPair>
    matlabTornetecInstallationPairs =
    new List<MatlabTornetecInstallationPair>();
  /// <summary>
  /// The installation set most recently passed to SetIntegrated or SetPreferredMatlabInstallation.
  /// SaveChanges, and any later switch to another root, prune links of other sets of the same
  /// exclusive kind relative to this one.
  /// </summary>
  private string currentInstallationSetRoot = string.Empty;
  /// <summary>
  /// Registry prefix under HKLM. InternalInitialize switches it to the Wow6432Node branch in a
  /// 64-bit process, so code that reads it before initialization uses this default.
  /// </summary>
  private string registrySoftwarePath = @"SOFTWARE\torneTec\";

  /// <summary>
  /// Virtual so a subclass can redirect the file. The folder that WriteEmptySerializaionFile
  /// creates comes from the static SerializationFolder and does not follow an override.
  /// </summary>
  public virtual string SerializationFilePath
  {
    get {
      // SerializationFolder ends with a backslash, so plain concatenation gives the file path.
      return SerializationFolder + "MatlabIntegration.xml";
    }
  }

  #region IMatlabIntegrationInfo Members

  /// <summary>
  /// Reads the MATLAB integration-xml is available
  /// </summary>
  public void Initialize()
  {
    Trace.WriteLine("MatlabIntegrationInfo.Initialize()");
    // Every exception reaches the caller here; InternalInitialize still records an error code for
    // the failures it catches before rethrowing.
    InternalInitialize();
  }

  /// <summary>
  /// Is invoked by torneTec products during their startup.
  /// </summary>
  public void TryInitialize()
  {
    Trace.WriteLine("MatlabIntegrationInfo.TryInitialize()");
    // Swallows any failure so product start-up can continue; callers must check
    // IsProperlyInitialized afterwards.
    try
    {
      InternalInitialize();
    }
    catch (Exception ex)
    {
      // Keeps a specific code recorded deeper down, such as FileCorrupted for malformed XML, and
      // falls back to UnexpectedFailure only when none was set.
      if (fileErrorCode == MatlabIntegrationErrorCode.None)
      {
        fileErrorMessage = ex.Message;
        fileErrorCode = MatlabIntegrationErrorCode.UnexpectedFailure;
      }
    }
  }

  /// <summary>
  /// Determines whether the current instance is properly initialized, i.e. the
  /// SerializationFilePath is available. Otherwise <paramref name="errorCode"/>
  /// and <paramref name="errorMessage"/> report the reason.
  /// </summary>
  public bool IsProperlyInitialized(out MatlabIntegrationErrorCode errorCode,
                                    out string errorMessage)
  {
    errorCode = MatlabIntegrationErrorCode.None;
    errorMessage = string.Empty;
    bool isInitialized = true;

    // A recorded file error wins over the not-initialized state, so its message is returned even
    // when initialized is already true.
    if (fileErrorCode != MatlabIntegrationErrorCode.None)
    {
      errorCode = fileErrorCode;
      errorMessage = fileErrorMessage;
      isInitialized = false;
    }
    else if (!initialized)
    {
      // The message stays empty for this case.
      errorCode = MatlabIntegrationErrorCode.NotInitialized;
      isInitialized = false;
    }

    return isInitialized;
  }

  /// <summary>
  /// Clears all saved integration information.
  /// </summary>
  public void Clear()
  {
    Trace.WriteLine("MatlabIntegrationInfo.Clear()");
    // Errors are reset first, so only failures from this reset are reported afterwards.
    fileErrorCode = MatlabIntegrationErrorCode.None;
    fileErrorMessage = string.Empty;

    try
    {
      // Moves the current file to a .bak copy. Its false result on failure is ignored, because the
      // next step overwrites the file anyway.
      BackupSerializationFile();
      WriteEmptySerializaionFile();
      // Re-reading the now empty file clears the custom roots and links, and rebuilds the detected
      // roots and installation sets.
      Initialize();
    }
    catch (Exception e)
    {
      if (fileErrorCode == MatlabIntegrationErrorCode.None)
      {
        fileErrorCode = MatlabIntegrationErrorCode.UnexpectedFailure;
        fileErrorMessage = e.Message;
      }
    }
  }

  /// <summary>
  /// Saves the current integration information.
  /// Throws the exception InstallServiceException if the file is not existing or cannot be accessed.
  /// </summary>
  public void SaveChanges()
  {
    Trace.WriteLine("MatlabIntegrationInfo.SaveChanges()");
    // The file is recreated if it was deleted since initialization, because CheckWritePermission
    // reads its attributes and fails when it does not exist.
    VerifyInitialized();
    if (!File.Exists(SerializationFilePath))
    {
      WriteEmptySerializaionFile();
    }

    CheckWritePermission(SerializationFilePath);

    // Runs before serialization so that links dropped for exclusive set kinds are not written.
    // This call and the permission check sit outside the try block, so their exceptions are not
    // wrapped below.
    RemoveDoubleInstallationsForCurrentKind();

    XmlWriter writer = null;
    try
    {
      XmlWriterSettings settings = new XmlWriterSettings();
      settings.Indent = true;
      settings.IndentChars = "  ";
      settings.NewLineOnAttributes = true;

      // The document is rebuilt entirely from the in-memory lists, with nothing merged from the
      // existing file, so entries removed in memory disappear from disk.
      XmlDocument document = new XmlDocument();
      XmlNode MatlabIntegrationInfoNode =
        document.CreateNode(Resources.NodeTypeElement,
                            Resources.NodeMatlabIntegrationInfo,
                            string.Empty);

      document.AppendChild(MatlabIntegrationInfoNode);

      // User-defined roots are written first, each as an element holding one root attribute; when
      // reading, every attribute of such an element is taken as a root.
      foreach (string customMatlabInstallation in customMatlabInstallations)
      {
        XmlNode customMatlabInstallationNode =
          document.CreateNode(Resources.NodeTypeElement,
                              Resources.NodeUserDefinedMatlabInstallation,
                              string.Empty);
        XmlAttributeCollection attributes = customMatlabInstallationNode.Attributes;
        XmlAttribute matlabRootAttribute =
          document.CreateAttribute(Resources.AttributeMatlabRoot);

        matlabRootAttribute.InnerText = customMatlabInstallation;
        if (attributes != null)
        {
          attributes.Append(matlabRootAttribute);
        }
        MatlabIntegrationInfoNode.AppendChild(customMatlabInstallationNode);
      }

      InstallServiceProvider provider =
        new InstallServiceProvider();
      // Each link becomes an element with set root, MATLAB root and preferred flag. XmlConvert
      // writes the flag as true or false, which the reader parses after lowering its case.
      foreach (MatlabTornetecInstallationPair pair in matlabTornetecInstallationPairs)
      {
        XmlNode matlabIntegrationItem =
          document.CreateNode(Resources.NodeTypeElement,
                              Resources.NodeMatlabIntegrationItem,
                              string.Empty);
        XmlAttributeCollection attributes = matlabIntegrationItem.Attributes;
        XmlAttribute installationSetRootAttribute =
          document.CreateAttribute(Resources.AttributeInstallationSetRoot);

        installationSetRootAttribute.InnerText = pair.InstallationSetRoot;
        attributes.Append(installationSetRootAttribute);

        XmlAttribute matlabRootAttribute =
          document.CreateAttribute(Resources.AttributeMatlabRoot);

        matlabRootAttribute.InnerText = pair.MatlabInstallationRoot;
        attributes.Append(matlabRootAttribute);

        XmlAttribute isPreferredMatlabAttribute =
          document.CreateAttribute(Resources.AttributeIsPreferredMatlab);

        isPreferredMatlabAttribute.InnerText =
          XmlConvert.ToString(pair.IsPreferredMatlabInstallation);
        attributes.Append(isPreferredMatlabAttribute);

        MatlabIntegrationInfoNode.AppendChild(matlabIntegrationItem);

        // Saving also adds the hook to every linked root that verifies and allows it. A failure
        // here aborts the save before the file is opened, so the old file stays as it was.
        IInstallService installService =
          provider.CreateInstallService(pair.MatlabInstallationRoot);
        if (installService.VerifyMatlabInstallation() && installService.CanAddDsMatlabHook)
        {
          installService.AddDsMatlabHook();
        }
      }

      // The writer is created only after every hook call succeeded, and creating it overwrites the
      // existing file.
      writer = XmlWriter.Create(SerializationFilePath, settings);
      document.Save(writer);

      Trace.WriteLine(" --> SaveChanges successfully finished.");
    }
    catch (Exception e)
    {
      Trace.WriteLine(" --> SaveChanges failed: " + e.Message);
      // Any failure inside the try block, hook errors included, reaches the caller as an
      // InstallServiceException with the original as inner exception.
      throw new InstallServiceException(
        Resources.ErrorSaveChangesFailed, e);
    }
    finally
    {
      if (null != writer)
      {
        writer.Close();
      }
    }
  }

  /// <summary>
  /// Returns a list of all registered torneTec installation sets.
  /// </summary>
  public IList<string> InstallationSets
  {
    get
    {
      VerifyInitialized();
      // Returns the internal list itself, not a copy.
      return installationSets;
    }
  }

  /// <summary>
  /// Returns a list of all registered MATLAB installation roots.
  /// </summary>
  [Obsolete("Please use torneTec.Common.Matlab.Implementation.MatlabIntegrationInfo.GetMatlabInstallations(torneTec.Common.Matlab.MatlabPlatformFilter platforms) instead")]
  public IList<string> MatlabInstallations
  {
    get
    {
      VerifyInitialized();
      // Reports only 32-bit roots and roots whose platform cannot be verified.
      return GetMatlabInstallations(MatlabPlatformFilter.MatlabX86);
    }
  }

  /// <summary>
  /// Returns a list of all registered MATLAB installation roots.
  /// Can be filtered for the platform that is supported by the MATLAB installations.
  /// </summary>
  public IList<string> GetMatlabInstallations(MatlabPlatformFilter platforms)
  {
    VerifyInitialized();
    // One provider serves every platform check of this call.
    InstallServiceProvider provider = new InstallServiceProvider();

    List<string> resultList = new List<string>();
    // User-added roots come first, then detected ones. ContainsPath drops a detected root that
    // names a folder already listed, even with other case or a trailing separator. Example: custom
    // C:\Tools\M and detected c:\tools\m\ give one entry, in the custom spelling.
    foreach (string customMatlabInstallation in customMatlabInstallations)
    {
      if (!ContainsPath(resultList, customMatlabInstallation) && IsPlatformApplicable(provider, customMatlabInstallation, platforms))
      {
        resultList.Add(customMatlabInstallation);
      }
    }

    foreach (string matlabInstallation in matlabInstallations)
    {
      if (!ContainsPath(resultList, matlabInstallation) && IsPlatformApplicable(provider, matlabInstallation, platforms))
      {
        resultList.Add(matlabInstallation);
      }
    }

    return resultList;
  }

  /// <summary>
  /// Determines whether the given path describes a torneTec installation
  /// whilst the given MATLAB installation is marked as associated with.
  /// </summary>
  public bool IsIntegrated(string installationSetRoot, string matlabRoot)
  {
    VerifyInitialized();

    // Links from the configuration file are checked first; the registry-based classic association
    // is consulted only when none matches.
    bool isIntegrated = IsIntegratedInConfiguration(installationSetRoot, matlabRoot);
    if (!isIntegrated)
    {
      isIntegrated = IsClassicTornetecIntegrated(installationSetRoot, matlabRoot);
    }

    Trace.WriteLine("MatlabIntegrationInfo.IsIntegrated(" + installationSetRoot + ", " +
      matlabRoot + ") returns " + isIntegrated);
    return isIntegrated;
  }

  /// <summary>
  /// Creates an association between a installationSetRoot and a MATLAB installation
  /// </summary>
  public void SetIntegrated(string installationSetRoot, string matlabRoot)
  {
    Trace.WriteLine("MatlabIntegrationInfo.SetIntegrated(" +
      installationSetRoot + ", " + matlabRoot + ")");
    VerifyInitialized();

    // Must come before the link is added: if a different set was current, its exclusive-kind
    // pruning runs for that earlier set first.
    SetCurrentInstallationSetRoot(installationSetRoot);

    // An existing link is left as it is, so its preferred flag is kept, while a new link starts as
    // not preferred. The change lives only in memory until SaveChanges.
    AddInstallationPair(installationSetRoot, matlabRoot, false);
  }

  /// <summary>
  /// Deletes an association between a installationSetRoot and a MATLAB installation
  /// </summary>
  public void ClearIntegrated(string installationSetRoot, string matlabRoot)
  {
    Trace.WriteLine("MatlabIntegrationInfo.ClearIntegrated(" +
      installationSetRoot + ", " + matlabRoot + ")");
    Trace.Indent();

    VerifyInitialized();

    List<MatlabTornetecInstallationPair> pairsToRemove =
      new List<MatlabTornetecInstallationPair>();
    // Matches are collected first and removed afterwards, because removing from a List during
    // foreach makes the enumerator throw.
    foreach (MatlabTornetecInstallationPair pair in matlabTornetecInstallationPairs)
    {
      // Both roots are compared as whole strings ignoring case, without path normalization, so
      // C:\M and C:\M\ count as different links.
      if (string.Compare(pair.InstallationSetRoot, installationSetRoot,
        StringComparison.InvariantCultureIgnoreCase) == 0 &&
        string.Compare(pair.MatlabInstallationRoot, matlabRoot,
          StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        pairsToRemove.Add(pair);
      }
    }
    foreach (MatlabTornetecInstallationPair pair in pairsToRemove)
    {
      Trace.WriteLine(string.Format(
        "Remove installation pair {0} - {1}.", pair.InstallationSetRoot, pair.MatlabInstallationRoot));
      matlabTornetecInstallationPairs.Remove(pair);
    }

    Trace.Unindent();
  }

  /// <summary>
  /// Adds the given MATLAB installation to the list of all installations
  /// </summary>
  public void AddMatlabInstallation(string matlabRoot)
  {
    Trace.WriteLine("MatlabIntegrationInfo.AddMatlabInstallation(" + matlabRoot + ")");
    VerifyInitialized();

    // Skipped when either list already names the same folder by full path, so this method never
    // stores a duplicate.
    if (!ContainsPath(customMatlabInstallations, matlabRoot) &&
        !ContainsPath(matlabInstallations, matlabRoot))
    {
      customMatlabInstallations.Add(matlabRoot);
    }
  }

  /// <summary>
  /// Removes the given MATLAB installation from the list of all installations.
  /// </summary>
  public void RemoveMatlabInstallation(string matlabRoot)
  {
    Trace.WriteLine("MatlabIntegrationInfo.RemoveMatlabInstallation(" + matlabRoot + ")");
    VerifyInitialized();

    // All links to the root are dropped, case-insensitively, even when the root was detected
    // rather than user-added.
    ClearAllIntegrated(matlabRoot);
    // List.Remove needs the exact string including case; with another spelling the links are gone
    // but the custom entry stays.
    customMatlabInstallations.Remove(matlabRoot);
  }

  /// <summary>
  /// Removes the given local MATLAB installation from the list of all installations.
  /// If the MATLAB installation is associated with installation sets, these
  /// associations will be removed as well.
  /// </summary>
  [Obsolete("Please use torneTec.Common.Matlab.MatlabQuery.GetLocalMatlabInstallations(MatlabPlatformFilter platforms) to determine if the MATLAB installations are available, and torneTec.Common.Matlab.MatlabIntegrationInfo.ClearIntegrated(string installationSetRoot, string matlabRoot) to remove unavailable integrations.")]
  public void RemoveLocalMatlabInstallation(string matlabRoot)
  {
    Trace.WriteLine(
      "MatlabIntegrationInfo.RemoveLocalMatlabInstallation(" + matlabRoot + ")");
    VerifyInitialized();

    // Also called by RemoveObsoleteIntegrations for roots already absent from both lists, where
    // only the link removal has an effect.
    ClearAllIntegrated(matlabRoot);
    matlabInstallations.Remove(matlabRoot);
  }

  /// <summary>
  /// Adds a torneTec integration to the given MATLAB installation, if possible.
  /// </summary>
  public static void EnsureTorneTecIntegration(string matlabRoot)
  {
    Trace.WriteLine("MatlabIntegrationInfo.EnsureTorneTecIntegration(" + matlabRoot + ")");

    // only integrate MATLAB instances without WOW 64
    using (new DisableWow64Redirect())
    {
      // The provider and service are created and used while the DisableWow64Redirect scope is
      // active; the using block disposes it even if the service throws.
      InstallServiceProvider provider = new InstallServiceProvider();

      IInstallService service = provider.CreateInstallService(matlabRoot);
      // Roots that fail verification, or that do not allow the hook, are skipped without error.
      if (service.VerifyMatlabInstallation())
      {
        if (service.CanAddDsMatlabHook)
        {
          service.AddDsMatlabHook();
        }
      }
    }
  }

  /// <summary>
  /// Returns the list of associated MATLAB installations for the given installation set.
  /// </summary>
  public IList<string> GetAssociatedMatlabInstallations(string installationSetRoot)
  {
    // No VerifyInitialized call here, so before initialization only the classic lookup can supply
    // a result.
    List<string> result = new List<string>();
    StringComparer comparer = StringComparer.OrdinalIgnoreCase;
    foreach (MatlabTornetecInstallationPair singlePair in matlabTornetecInstallationPairs)
    {
      if (comparer.Compare(singlePair.InstallationSetRoot, installationSetRoot) == 0)
      {
        result.Add(singlePair.MatlabInstallationRoot);
      }
    }

    // if no associations found in the configured on, check for old connection
    if (result.Count == 0)
    {
      // The classic association is only a fallback when no configured link exists, so it adds at
      // most one root and never mixes with configured links.
      string matlabRoot = string.Empty;
      if (MatlabQuery.GetMatlabInstallationForClassicTornetecInstallation(
        installationSetRoot, out matlabRoot, true))
      {
        result.Add(matlabRoot);
      }
    }

    return result;
  }

  /// <summary>
  /// Returns the list of associated installation sets for the given MATLAB installation.
  /// </summary>
  public IList<string> GetAssociatedInstallationsSets(string matlabRoot)
  {
    // No VerifyInitialized call. The registry walk below works without initialization but uses the
    // prefix that InternalInitialize may have switched.
    List<string> result = new List<string>();
    StringComparer comparer = StringComparer.OrdinalIgnoreCase;

    // look first at configured associations
    foreach (MatlabTornetecInstallationPair singlePair in matlabTornetecInstallationPairs)
    {
      if (comparer.Compare(singlePair.MatlabInstallationRoot, matlabRoot) == 0)
      {
        result.Add(singlePair.InstallationSetRoot);
      }
    }

    // Check old-style configured setups, could be added to the list.
    string tornetecKeyPath = registrySoftwarePath + @"torneTec Master Setup";
    // The walk follows the ActiveVersion value to a version subkey, then ActiveSet to a set
    // subkey, and reads MatlabDir and torneTecPath from it. Any absent key or empty value ends the
    // walk with no extra result.
    RegistryKey tornetecMasterSetUpKey = Registry.LocalMachine.OpenSubKey(tornetecKeyPath);
    using (tornetecMasterSetUpKey)
    {
      if (tornetecMasterSetUpKey != null)
      {
        string activeVersion =
          tornetecMasterSetUpKey.GetValue(@"ActiveVersion") as string;
        if (!string.IsNullOrEmpty(activeVersion))
        {
          RegistryKey activeVersionKey =
            tornetecMasterSetUpKey.OpenSubKey(activeVersion);
          if (activeVersionKey != null)
          {
            string activeSetName =
              activeVersionKey.GetValue(@"ActiveSet") as string;
            if (!string.IsNullOrEmpty(activeSetName))
            {
              RegistryKey activeSetKey =
                activeVersionKey.OpenSubKey(activeSetName);
              if (activeSetKey != null)
              {
                string activeMatlab =
                  activeSetKey.GetValue(@"MatlabDir") as string;
                // Both paths go through DirectoryInfoEx.NormalizedFullName before the
                // case-sensitive == comparison.
                if (!string.IsNullOrEmpty(activeMatlab) &&
                    DirectoryInfoEx.NormalizedFullName(new DirectoryInfo(activeMatlab)) ==
                    DirectoryInfoEx.NormalizedFullName(new DirectoryInfo(matlabRoot)))
                {
                  string tornetecRoot = activeSetKey.GetValue(@"torneTecPath") as string;
                  if (!string.IsNullOrEmpty(tornetecRoot))
                  {
                    // Added even when configured links already returned the same root, so the
                    // result can hold it twice.
                    result.Add(tornetecRoot);
                  }
                }
                activeSetKey.Close();
              }
            }
            activeVersionKey.Close();
          }
        }
      }
    }

    return result;
  }

  /// <summary>
  /// Sets the given MATLAB installation to be the preferred MATLAB installation
  /// for the given installation set.
  /// </summary>
  public void SetPreferredMatlabInstallation(string installationSetRoot, string matlabRoot)
  {
    VerifyInitialized();

    // Null or empty arguments return silently, with no trace and no change.
    if (string.IsNullOrEmpty(installationSetRoot) || string.IsNullOrEmpty(matlabRoot))
    {
      // Ignore this call, since one of the parameters is missing.
      return;
    }

    Trace.WriteLine(string.Format("MatlabIntegrationInfo.SetPreferredMatlabInstallation({0}, {1})", installationSetRoot, matlabRoot));
    Trace.Indent();

    SetCurrentInstallationSetRoot(installationSetRoot);

    // A new link is created already marked as preferred; an existing link gets its flag from the
    // loop below.
    if (!IsIntegratedInConfiguration(installationSetRoot, matlabRoot))
    {
      MatlabTornetecInstallationPair pair =
        new MatlabTornetecInstallationPair(installationSetRoot, matlabRoot, true);
      Trace.WriteLine(string.Format(
        "Add installation pair: {0} - {1} (pref.).", installationSetRoot, matlabRoot));
      matlabTornetecInstallationPairs.Add(pair);
    }

    // Every link of the set has its flag rewritten, so only links whose root equals matlabRoot,
    // ignoring case, end up preferred. Example: links A–M1 (preferred) and A–M2, called with (A,
    // M2): M1 becomes false and M2 true.
    foreach (MatlabTornetecInstallationPair pair in matlabTornetecInstallationPairs)
    {
      if (String.Compare(pair.InstallationSetRoot, installationSetRoot,
        StringComparison.OrdinalIgnoreCase) == 0)
      {
        bool isIntegrated = (String.Compare(pair.MatlabInstallationRoot, matlabRoot,
          StringComparison.OrdinalIgnoreCase) == 0);
        Trace.WriteLine(string.Format(
          "Set 'IsPreferredMatlabInstallation to {0} for {1} - {2}.",
          isIntegrated ? "true" : "false", pair.InstallationSetRoot, pair.MatlabInstallationRoot));
        pair.IsPreferredMatlabInstallation = isIntegrated;
      }
    }

    Trace.Unindent();
  }

  /// <summary>
  /// Returns the preferred MATLAB installation for the given installation set.
  /// If no preferred installation is defined, an empty string is returned.
  /// </summary>
  public string GetPreferredMatlabInstallation(string installationSetRoot)
  {
    VerifyInitialized();

    // Stays empty when no link of the set is preferred.
    string preferredMatlab = string.Empty;

    StringComparer comparer = StringComparer.OrdinalIgnoreCase;
    foreach (MatlabTornetecInstallationPair singlePair in matlabTornetecInstallationPairs)
    {
      if (comparer.Compare(singlePair.InstallationSetRoot, installationSetRoot) == 0 &&
          singlePair.IsPreferredMatlabInstallation)
      {
        // The first preferred link wins. Later preferred links of the same set are reset to false,
        // so this getter also normalizes the in-memory state, which a following SaveChanges
        // persists.
        if (string.IsNullOrEmpty(preferredMatlab))
        {
          preferredMatlab = singlePair.MatlabInstallationRoot;
        }
        else
        {
          Trace.WriteLine(string.Format(
            "Set 'IsPreferredMatlabInstallation to 'false' for {0} - {1}.",
            singlePair.InstallationSetRoot, singlePair.MatlabInstallationRoot));
          singlePair.IsPreferredMatlabInstallation = false;
        }
      }
    }
    Trace.WriteLine(string.Format(
      "GetPreferredMatlabInstallation for {0} returns {1}.", installationSetRoot, preferredMatlab));
    return preferredMatlab;
  }

  /// <summary>
  /// Is <code>true</code> if the given MATLAB installation is marked as preferred
  /// MATLAB installation for the given installation set.
  /// </summary>
  public bool IsPreferredMatlabInstallation(string installationSetRoot, string matlabRoot)
  {
    bool isPreferred = false;

    VerifyInitialized();

    StringComparer comparer = StringComparer.OrdinalIgnoreCase;
    // Scans the whole list without stopping early; any matching preferred link makes the result
    // true.
    foreach (MatlabTornetecInstallationPair singlePair in matlabTornetecInstallationPairs)
    {
      if (comparer.Compare(singlePair.InstallationSetRoot,
        installationSetRoot) == 0 && comparer.Compare(singlePair.MatlabInstallationRoot,
          matlabRoot) == 0 && singlePair.IsPreferredMatlabInstallation)
      {
        isPreferred = true;
      }
    }

    return isPreferred;
  }
  #endregion IMatlabIntegrationInfo Members

  /// <summary>
  /// Internal initialization method
  /// </summary>
  private void InternalInitialize()
  {
    // Each run starts with a clean error state, which later steps overwrite with the reason for
    // their failure.
    fileErrorCode = MatlabIntegrationErrorCode.None;
    fileErrorMessage = string.Empty;

    // In a 64-bit process the 32-bit registry branch is read through the Wow6432Node prefix; once
    // set, the value is not switched back.
    if (DisableWow64Redirect.Is64BitProcess())
    {
      registrySoftwarePath = @"SOFTWARE\Wow6432Node\torneTec\";
    }

    try
    {
      ReadMatlabIntegrationXmlFile();
    }
    catch (InstallServiceException)
    {
      throw;
    }
    catch (Exception e)
    {
      // Other exceptions get UnexpectedFailure unless the reader already recorded a code, and are
      // then wrapped.
      if (fileErrorCode == MatlabIntegrationErrorCode.None)
      {
        fileErrorCode = MatlabIntegrationErrorCode.UnexpectedFailure;
        fileErrorMessage = e.Message;
      }

      Trace.WriteLine("ReadMatlabIntegrationXmlFile failed: " + e.Message);
      throw new InstallServiceException(
        Resources.ErrorUnexpectedExceptionInInitialize, e);
    }

    // Intialize return error code in case of subsequent errors.
    initialized = true;

    // Read information from local machine.
    try
    {
      // initialized is set just above because RemoveObsoleteIntegrations calls
      // RemoveLocalMatlabInstallation, which runs VerifyInitialized. Failures in these three steps
      // are recorded rather than thrown, and can leave the lists partly filled.
      ReadLocalMatlabInstallations();
      ReaddSPACEInstallations();
      // Must run after both reads, since it drops links whose root is in neither the freshly
      // detected nor the user-added list.
      RemoveObsoleteIntegrations();
    }
    catch (Exception e)
    {
      fileErrorCode = MatlabIntegrationErrorCode.UnexpectedFailure;
      fileErrorMessage = e.Message;
    }

    // Dedect write access right to file.
    try
    {
      // Runs last, so NoAccessRights here replaces any earlier UnexpectedFailure. As a side effect
      // the file's read-only flag may be cleared.
      CheckWritePermission(SerializationFilePath);
    }
    catch (Exception e)
    {
      fileErrorCode = MatlabIntegrationErrorCode.NoAccessRights;
      fileErrorMessage = e.Message;
    }
  }

  // Filters by the platform that is supported by the MATLAB installation.
  private bool IsPlatformApplicable(
    InstallServiceProvider provider, string matlabInstallation,
    MatlabPlatformFilter platforms)
  {
    // Defaults to true, so a root that cannot be verified is never filtered out.
    bool isPlatformApplicable = true;

    IInstallService service =
      provider.CreateInstallService(matlabInstallation);
    if (service.VerifyMatlabInstallation())
    {
      bool isNative64Bit = service.IsNative64Bit;
      // Example: with only MatlabX64 requested, a verified 32-bit root fails the second test and
      // is dropped; with both flags set nothing is dropped.
      if ((isNative64Bit && (platforms & MatlabPlatformFilter.MatlabX64) == 0) ||
          (!isNative64Bit && (platforms & MatlabPlatformFilter.MatlabX86) == 0))
      {
        isPlatformApplicable = false;
      }
    }

    return isPlatformApplicable;
  }

  private void ReadMatlabIntegrationXmlFile()
  {
    string matlabIntegrationXmlFile = SerializationFilePath;

    Trace.WriteLine(
      "MatlabIntegrationInfo.ReadMatlabIntegrationXMLFile(" + matlabIntegrationXmlFile + ")");
    Trace.Indent();

    XmlReader reader = null;
    // Both persisted lists are emptied before reading, so a failed or empty read leaves them
    // empty.
    customMatlabInstallations.Clear();
    matlabTornetecInstallationPairs.Clear();

    if (File.Exists(matlabIntegrationXmlFile))
    {
      try
      {
        // Gets settings profile from file system
        reader = XmlReader.Create(matlabIntegrationXmlFile);

        XmlDocument document = new XmlDocument();
        document.Load(reader);
        XmlNode matlabIntegrationInfoNode =
          document.SelectSingleNode("descendant::MatlabIntegrationInfo");
        if (matlabIntegrationInfoNode != null)
        {
          XmlNodeList nodes = matlabIntegrationInfoNode.ChildNodes;
          foreach (XmlNode node in nodes)
          {
            // Customer defined MATLAB installation
            if (node.Name == Resources.NodeUserDefinedMatlabInstallation)
            {
              XmlAttributeCollection attributes = node.Attributes;
              // Every attribute of this element counts as a root, not only the root attribute that
              // SaveChanges writes.
              foreach (XmlAttribute attribute in attributes)
              {
                Trace.WriteLine("Add to custom MATLAB installation: " + attribute.InnerText);
                customMatlabInstallations.Add(attribute.InnerText);
              }
            }

            if (node.Name == Resources.NodeMatlabIntegrationItem)
            {
              // An attribute absent from the element leaves its empty string or false; attribute
              // order does not matter.
              string installationSetRoot = string.Empty;
              string matlabRoot = string.Empty;
              bool isPreferredMatlab = false;
              XmlAttributeCollection attributes = node.Attributes;
              foreach (XmlAttribute attribute in attributes)
              {
                if (attribute.Name == Resources.AttributeInstallationSetRoot)
                {
                  installationSetRoot = attribute.InnerText;
                }

                if (attribute.Name == Resources.AttributeMatlabRoot)
                {
                  matlabRoot = attribute.InnerText;
                }

                if (attribute.Name == Resources.AttributeIsPreferredMatlab)
                {
                  try
                  {
                    // Lowering the case lets values such as True parse. XmlConvert accepts true,
                    // false, 1 and 0, and anything else ends in the catch and stays false.
                    isPreferredMatlab =
                      XmlConvert.ToBoolean(attribute.Value.ToLowerInvariant());
                  }
                  catch (Exception)
                  {
                    // no action necessary, since default value is false anyway.
                    isPreferredMatlab = false;
                  }
                }
              }
              // Duplicate links in the file collapse into the first one, whose preferred flag is
              // kept.
              AddInstallationPair(installationSetRoot, matlabRoot, isPreferredMatlab);
            }
          }
        }
      }
      catch (XmlException xe)
      {
        Trace.WriteLine("ReadMatlabIntegrationXMLFile failed: " + xe.Message);
        // Only XML syntax errors are marked FileCorrupted; other exceptions leave this method
        // unhandled and are classified by InternalInitialize.
        fileErrorCode = MatlabIntegrationErrorCode.FileCorrupted;
        fileErrorMessage = xe.Message;
        throw new InstallServiceException(
          "Reading XML file failed.", xe);
      }
      finally
      {
        if (null != reader)
        {
          reader.Close();
        }
      }
    }
    else
    {
      Trace.WriteLine("Writing empty file");
      // A file that does not exist is replaced by an empty one, creating the folder and granting
      // access if needed; the lists then stay empty.
      WriteEmptySerializaionFile();
    }

    Trace.Unindent();
  }

  private void AddInstallationPair(string installationSetRoot, string matlabRoot,
    bool isPreferredMatlab)
  {
    // Comparison ignores case but not path form, so C:\M and C:\M\ would be stored as two links.
    if (!IsIntegratedInConfiguration(installationSetRoot, matlabRoot))
    {
      Trace.WriteLine(string.Format(
        "AddInstallationPair: {0} - {1}  {2}", installationSetRoot, matlabRoot,
        isPreferredMatlab ? "(pref.)" : string.Empty));
      MatlabTornetecInstallationPair pair =
        new MatlabTornetecInstallationPair(installationSetRoot, matlabRoot, isPreferredMatlab);
      matlabTornetecInstallationPairs.Add(pair);
    }
  }

  private static void CheckWritePermission(string filePath)
  {
    // The file must exist; File.GetAttributes throws otherwise, and that exception is not wrapped.
    FileAttributes attributes = File.GetAttributes(filePath);

    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
    {
      try
      {
        // Clears only the read-only bit and keeps every other attribute.
        attributes &= ~FileAttributes.ReadOnly;
        File.SetAttributes(filePath, attributes);
      }
      catch (Exception ex)
      {
        Trace.WriteLine("CheckWritePermission failed: " + ex.Message);
        throw new InstallServiceException(
          Resources.ErrorReadOnlyFlagClearException, ex);
      }

    }

    StreamWriter testStreamWriter = null;
    try
    {
      // Opening for append probes write access without changing the content; the stream is closed
      // again at once.
      testStreamWriter = File.AppendText(filePath);
    }
    catch (Exception ex)
    {
      Trace.WriteLine("CheckWritePermission failed: " + ex.Message);
      throw new InstallServiceException(
        Resources.ErrorXmlFileAccessException, ex);
    }
    finally
    {
      if (testStreamWriter != null)
      {
        testStreamWriter.Close();
      }
      testStreamWriter = null;
    }
  }

  /// <summary>
  /// The path to the folder, where the serialization file is stored
  /// The folder is located in directory 'ProgramData'
  /// With WOW 64, there is no common folder for this special folder
  /// </summary>
  protected static string SerializationFolder
  {
    get {
      // Throws when the platform reports no common application data folder.
      string folder =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      if (string.IsNullOrEmpty(folder))
      {
        throw new InstallServiceException(Resources.ErrorCommonApplicationDataEmpty);
      }
      return folder + @"\torneTec\MatlabIntegration\";
    }
  }

  private void ReadLocalMatlabInstallations()
  {
    matlabInstallations.Clear();

    IMatlabQuery query = new MatlabQuery();
    // Both platforms are requested so that GetMatlabInstallations can filter per call.
    IList<string> matlabInstallationRoots = query.GetLocalMatlabInstallations(
      MatlabPlatformFilter.MatlabX86 | MatlabPlatformFilter.MatlabX64);
    foreach (string matlabInstallationRoot in matlabInstallationRoots)
    {
      matlabInstallations.Add(matlabInstallationRoot);
    }
  }

  /// <summary>
  /// Fills the installation sets with the torneTec installation roots of the local machine
  /// </summary>
  protected virtual void ReaddSPACEInstallations()
  {
    // Rebuilt from scratch on every call.
    installationSets.Clear();

    string tornetecKeyPath =
      registrySoftwarePath + @"InstallationInformation\InstallationInstances";
    try
    {
      RegistryKey tornetecInstallationInstancesKey =
        Registry.LocalMachine.OpenSubKey(tornetecKeyPath);

      if (tornetecInstallationInstancesKey != null)
      {
        // Each registry instance contributes its InstallationRoot value, without checking that the
        // folder exists.
        foreach (string subKeyName in tornetecInstallationInstancesKey.GetSubKeyNames())
        {
          RegistryKey instanceKey =
            Registry.LocalMachine.OpenSubKey(tornetecKeyPath + @"\" + subKeyName);
          string installationRoot =
            (string)instanceKey.GetValue(@"InstallationRoot");
          instanceKey.Close();

          AdddSPACEInstallationSet(installationRoot);
        }
        tornetecInstallationInstancesKey.Close();
      }

      // Read the custom installation sets; a machine without custom sets has no such file.
      IEnumerable<XElement> customInstallationSets = File.Exists(CustomInstallationSetsFile) ?
        XElement.Load(CustomInstallationSetsFile).Elements(XName.Get("CustomInstallationSet")) :
        Enumerable.Empty<XElement>();
      // Custom sets, unlike registry ones, are accepted only when their root holds the instance
      // file that GetInstallationSetKind also reads.
      foreach (XElement customInstallationSet in customInstallationSets)
      {
        string installationRoot =
          customInstallationSet.Attribute(XName.Get(@"InstallationRoot")).Value;
        if (!string.IsNullOrEmpty(installationRoot) && File.Exists(installationRoot +
          @"\InstallationSet\Info\InstallationSetInstance.xml"))
        {
          AdddSPACEInstallationSet(installationRoot);
        }
      }
    }
    catch (Exception e)
    {
      Trace.WriteLine("ReaddSPACEInstallations failed: " + e.Message);
      // Any failure, registry or XML, is wrapped. InternalInitialize records it as
      // UnexpectedFailure and keeps the sets read so far.
      throw new InstallServiceException(
        Resources.ErrorReadingTornetecInstallations, e);
    }
  }

  /// <summary>
  /// Adds the given torneTec installation set.
  /// </summary>
  protected void AdddSPACEInstallationSet(string tornetecInstallationSet)
  {
    // No duplicate check: a root listed in both the registry and the custom file appears twice.
    installationSets.Add(tornetecInstallationSet);
  }

  /// <summary>
  /// The path and file name of the custom installation sets file.
  /// The folder is located in directory 'ProgramData'
  /// With WOW 64, there is no common folder for this special folder
  /// </summary>
  protected static string CustomInstallationSetsFile
  {
    get {
      string folder =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      if (string.IsNullOrEmpty(folder))
      {
        throw new InstallServiceException(Resources.ErrorCommonApplicationDataEmpty);
      }
      return folder + @"\torneTec\CustomInstallationSets\CustomInstallationSets.xml";
    }
  }

  /// <summary>
  /// Returns all installation set kinds that are non exclusive,
  /// so more than a single instance can use the same integration at the same time.
  /// </summary>
  private IEnumerable<string> GetNonExclusiveMatlabIntegrationNames()
  {
    // GetType() is the runtime type, so a subclass reads the resource from its own assembly and
    // namespace.
    Assembly thisAssembly = GetType().Assembly;

    XElement configurations;
    using (Stream kindsConfigStream =
      thisAssembly.GetManifestResourceStream(
      GetType().Namespace + ".InstallationSetKindInfo.xml"))
    {
      if (kindsConfigStream != null)
      {
        TextReader reader = new StreamReader(kindsConfigStream);
        configurations = XElement.Load(reader);
      }
      else
      {
        throw new InstallServiceException(Resources.ErrorInternalResourceLoadFailure);
      }
    }

    // Collects the text of every InstallationSetKind element below any
    // SupportsNonExclusiveMatlabIntegrations element. The resource is loaded again on every call.
    IEnumerable<XElement> integrations =
      configurations.Descendants(
        "SupportsNonExclusiveMatlabIntegrations").Descendants("InstallationSetKind");

    // ToList evaluates the query once, so the caller's Contains check does not rerun it.
    return
      integrations.Select(integration => integration.Value).ToList();
  }

  /// <summary>
  /// Removes all MATLAB integrations of the same kind as the given installation,
  /// if the installation set kind is configured to be exclusive
  /// (see file InstallationSetKindInfo.xml).<br/>
  /// Note: This runtime environment will only allow readonly access to the configuration file.
  /// </summary>
  private void RemoveIntegrationOfSameInstallationSetKind(string installationSetRoot, string matlabRoot)
  {
    string installationSetKind = GetInstallationSetKind(installationSetRoot);
    IEnumerable<string> nonExclusiveIntegrations = GetNonExclusiveMatlabIntegrationNames();

    // Kinds listed as non-exclusive may share a MATLAB root, compared ignoring case. A set whose
    // kind cannot be determined comes out empty and removes nothing in the loop below.
    if (!nonExclusiveIntegrations.Contains(installationSetKind,
      StringComparer.InvariantCultureIgnoreCase))
    {
      Trace.WriteLine(string.Format("MatlabIntegrationInfo.RemoveIntegrationOfSameInstallationSetKind: Removing all connections to {1} for {2} (except for {0})",
        currentInstallationSetRoot, matlabRoot, installationSetKind));

      // Example: exclusive sets S1 and S2 of one kind, both linked to root M; a call for S1 and M
      // removes S2–M and keeps S1–M. Only sets in installationSets are checked, and kinds must
      // match case-sensitively.
      foreach (string instSetRoot in installationSets)
      {
        if (!string.IsNullOrEmpty(installationSetKind) && instSetRoot != installationSetRoot &&
          installationSetKind == GetInstallationSetKind(instSetRoot))
        {
          // ClearIntegrated changes the links list, not installationSets, so this enumeration is
          // unaffected.
          ClearIntegrated(instSetRoot, matlabRoot);
        }
      }
    }
    else
    {
      Trace.WriteLine(
        "MatlabIntegrationInfo.RemoveIntegrationOfSameInstallationSetKind: Removing skipped for " +
        installationSetKind + ", installed at: " + installationSetRoot);
    }
  }

  /// <summary>
  /// returns the installation set kind
  /// </summary>
  static string GetInstallationSetKind(string installationSetRoot)
  {
    string kind = string.Empty;
    // The kind comes from the UniqueName attribute on the root element of this instance file.
    string instanceFile = installationSetRoot + @"\InstallationSet\Info\InstallationSetInstance.xml";
    if (File.Exists(instanceFile))
    {
      try
      {
        XElement instanceElements = XElement.Load(instanceFile);
        XAttribute uniqueName = instanceElements.Attribute("UniqueName");
        if (uniqueName != null)
        {
          kind = uniqueName.Value;
          // Maps TargetLinkBS onto TargetLink so both count as one kind.
          kind = kind.Replace("TargetLinkBS", "TargetLink");
        }
      }
      catch
      {
        // no special handling necessary
      }
    }
    // A file that does not exist, unreadable XML or no UniqueName attribute all give an empty
    // kind.
    return kind;
  }

  /// <summary>
  /// Removes all integrations of the given MATLAB installation
  /// </summary>
  private void ClearAllIntegrated(string matlabRoot)
  {
    Trace.WriteLine("ClearAllIntegrated for " + matlabRoot);

    List<MatlabTornetecInstallationPair> pairsToRemove =
      new List<MatlabTornetecInstallationPair>();
    // Collected first, then removed, for the same enumeration reason as in ClearIntegrated.
    foreach (MatlabTornetecInstallationPair pair in matlabTornetecInstallationPairs)
    {
      if (String.Compare(pair.MatlabInstallationRoot, matlabRoot,
        StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        pairsToRemove.Add(pair);
      }
    }
    foreach (MatlabTornetecInstallationPair pair in pairsToRemove)
    {
      matlabTornetecInstallationPairs.Remove(pair);
    }
  }

  /// <summary>
  /// Used as check during query operations
  /// </summary>
  private void VerifyInitialized()
  {
    if (!initialized)
    {
      throw new InstallServiceException(
        Resources.ErrorInitializeCallMissing);
    }
  }

  private void RemoveDoubleInstallationsForCurrentKind()
  {
    // Nothing to do until SetIntegrated or SetPreferredMatlabInstallation has named a current set.
    if (!string.IsNullOrEmpty(currentInstallationSetRoot))
    {
      List<string> integratedMatlabInstallations = new List<string>();

      foreach (MatlabTornetecInstallationPair singlePair in matlabTornetecInstallationPairs)
      {
        // Uses exact, case-sensitive equality, unlike the ignore-case comparisons elsewhere.
        if (singlePair.InstallationSetRoot == currentInstallationSetRoot)
        {
          integratedMatlabInstallations.Add(singlePair.MatlabInstallationRoot);
        }
      }
      // The roots are copied first because RemoveIntegrationOfSameInstallationSetKind removes
      // links from the list being read.
      foreach (string singleInstallation in integratedMatlabInstallations)
      {
        RemoveIntegrationOfSameInstallationSetKind(currentInstallationSetRoot, singleInstallation);
      }
    }
  }

  /// <summary>
  /// Is <code>true</code>, if the given MATLAB installation is classic torneTec
  /// connection, stored in the torneTec master setup.
  /// </summary>
  static bool IsClassicTornetecIntegrated(string installationSetRoot, string matlabRoot)
  {
    bool isIntegrated = false;
    // Empty arguments are never reported as integrated.
    if (!string.IsNullOrEmpty(matlabRoot) && !string.IsNullOrEmpty(installationSetRoot))
    {
      DirectoryInfo givenMatlabRoot = new DirectoryInfo(matlabRoot);
      // Only the given root is normalized; the root from MatlabQuery is compared as returned,
      // case-sensitively.
      matlabRoot = DirectoryInfoEx.NormalizedFullName(givenMatlabRoot);
      string associatedMatlabRoot = string.Empty;
      if (MatlabQuery.GetMatlabInstallationForClassicTornetecInstallation(installationSetRoot,
        out associatedMatlabRoot, true) && matlabRoot == associatedMatlabRoot)
      {
        isIntegrated = true;
      }
    }
    return isIntegrated;
  }

  /// <summary>
  /// Is <code>true</code>, if the given MATLAB installation is stored in the
  /// current configuration file.
  /// </summary>
  private bool IsIntegratedInConfiguration(string installationSetRoot, string matlabRoot)
  {
    bool isIntegrated = false;
    // Stops at the first match; both strings are compared whole, ignoring case.
    foreach (MatlabTornetecInstallationPair pair in matlabTornetecInstallationPairs)
    {
      if (String.Compare(pair.InstallationSetRoot, installationSetRoot,
        StringComparison.InvariantCultureIgnoreCase) == 0
        && String.Compare(pair.MatlabInstallationRoot, matlabRoot,
          StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        isIntegrated = true;
        break;
      }
    }
    return isIntegrated;
  }

  private void SetCurrentInstallationSetRoot(string installationSetRoot)
  {
    // The pruning reads the field, so it must run before the assignment to act on the previous
    // set. The first call, and repeated calls for the same root, skip it.
    if (!string.IsNullOrEmpty(currentInstallationSetRoot) &&
        currentInstallationSetRoot != installationSetRoot)
    {
      // Every other active instance should be set to non integrated.
      RemoveDoubleInstallationsForCurrentKind();
    }
    currentInstallationSetRoot = installationSetRoot;

    Trace.WriteLine("Current installation set root is: " + installationSetRoot);
  }

  private void WriteEmptySerializaionFile()
  {
    XmlWriter writer = null;
    try
    {
      // Folder rights are added only when this call creates the folder; an existing folder keeps
      // its access rules.
      if (!Directory.Exists(SerializationFolder))
      {
        Directory.CreateDirectory(SerializationFolder);
        AddRightsToDirectory(SerializationFolder);
      }
    }
    catch (Exception ex)
    {
      Trace.WriteLine("WriteEmptySerializaionFile failed: " + ex.Message);
      // Folder problems count as NoAccessRights, while later writing problems count as
      // UnexpectedFailure.
      fileErrorCode = MatlabIntegrationErrorCode.NoAccessRights;
      fileErrorMessage = ex.Message;
      throw new InstallServiceException(
        Resources.ErrorCreatingEmptySerializationFileException, ex);
    }

    try
    {
      XmlWriterSettings settings = new XmlWriterSettings();
      settings.Indent = true;
      settings.IndentChars = "  ";
      settings.NewLineOnAttributes = true;
      // Creating the writer overwrites any existing file with a document holding only the root
      // element.
      writer = XmlWriter.Create(SerializationFilePath, settings);

      XmlDocument document = new XmlDocument();
      XmlNode matlabIntegrationInfoNode =
        document.CreateNode(Resources.NodeTypeElement,
                            Resources.NodeMatlabIntegrationInfo,
                            string.Empty);

      document.AppendChild(matlabIntegrationInfoNode);

      document.Save(writer);
      // The document is complete and the writer closed before the file's access rules are changed
      // below.
      writer.Close();

      Exception e;
      // Failure to grant rights is recorded but not thrown, and the written file is kept.
      if (!AddModifyRightForEveryone(SerializationFilePath, out e))
      {
        fileErrorCode = MatlabIntegrationErrorCode.NoAccessRights;
        fileErrorMessage = e.Message;
      }
    }
    catch (Exception ex)
    {
      Trace.WriteLine("WriteEmptySerializaionFile failed: " + ex.Message);
      fileErrorCode = MatlabIntegrationErrorCode.UnexpectedFailure;
      fileErrorMessage = ex.Message;
      throw new InstallServiceException(Resources.ErrorSaveChangesException, ex);
    }
    finally
    {
      if (null != writer)
      {
        writer.Close();
      }
    }
  }

  private bool BackupSerializationFile()
  {
    bool renamingFinished = true;
    try
    {
      if (File.Exists(SerializationFilePath))
      {
        // Example: ...\MatlabIntegration.xml becomes ...\MatlabIntegration.bak.
        string backupFileName = Path.ChangeExtension(SerializationFilePath, "bak");
        if (File.Exists(backupFileName))
        {
          // An older backup is deleted first because File.Move fails when the target already
          // exists, so only the latest backup is kept.
          File.Delete(backupFileName);
        }
        File.Move(SerializationFilePath, backupFileName);
        Trace.WriteLine(string.Format(
          "File {0} renamed to {1}.", SerializationFilePath, backupFileName));
      }
    }
    catch (Exception e)
    {
      // Any failure is traced and reported only through the return value.
      Trace.WriteLine("BackupSerializationFile failed: " + e.Message);
      renamingFinished = false;
    }
    return renamingFinished;
  }

  /// <summary>
  /// Reorders an access list into canonical order so that adding a rule is not rejected: explicit
  /// deny, explicit object deny, explicit allow, explicit object allow, then inherited entries.
  /// Each group keeps its relative order.
  /// </summary>
  private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
  {
    if (objectSecurity == null)
    {
      throw new ArgumentNullException("objectSecurity");
    }
    // Lists that are already canonical are left untouched.
    if (objectSecurity.AreAccessRulesCanonical) {
      return;
    }
    RawSecurityDescriptor descriptor =
      new RawSecurityDescriptor(
        objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

    List<CommonAce> implicitDenyDaclAces = new List<CommonAce>();
    List<CommonAce> implicitDenyObjectDaclAces = new List<CommonAce>();
    List<CommonAce> inheritedDaclAces = new List<CommonAce>();
    List<CommonAce> implicitAllowDaclAces = new List<CommonAce>();
    List<CommonAce> implicitAllowObjectDaclAces = new List<CommonAce>();

    foreach (CommonAce ace in descriptor.DiscretionaryAcl)
    {
      // Inherited entries go last, whatever their type.
      if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
      {
        inheritedDaclAces.Add(ace);
        continue;
      }
      switch (ace.AceType)
      {
        case AceType.AccessAllowed:
          implicitAllowDaclAces.Add(ace);
          break;
        case AceType.AccessDenied:
          implicitDenyDaclAces.Add(ace);
          break;
        case AceType.AccessAllowedObject:
          implicitAllowObjectDaclAces.Add(ace);
          break;
        case AceType.AccessDeniedObject:
          implicitDenyObjectDaclAces.Add(ace);
          break;
      }
    }

    int aceIndex = 0;
    RawAcl newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision,
      descriptor.DiscretionaryAcl.Count);

    // Example: [allow A, inherited allow B, deny C] becomes [deny C, allow A, inherited B].
    implicitDenyDaclAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));
    implicitDenyObjectDaclAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));
    implicitAllowDaclAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));
    implicitAllowObjectDaclAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));
    inheritedDaclAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));

    // Entries of any other type fall into no group. If that makes the count smaller, the list is
    // left unchanged rather than losing entries.
    if (aceIndex != descriptor.DiscretionaryAcl.Count)
    {
      return;
    }

    descriptor.DiscretionaryAcl = newDacl;
    // Only the Access section is written back; owner and audit data stay as they were.
    objectSecurity.SetSecurityDescriptorSddlForm(
      descriptor.GetSddlForm(AccessControlSections.Access),
        AccessControlSections.Access);
  }

  private static void AddRightsToDirectory(string folderName)
  {
    DirectoryInfo folderInfo = new DirectoryInfo(folderName);
    try
    {
      DirectorySecurity folderSecurity = folderInfo.GetAccessControl();
      // Canonicalized first, since AddAccessRule throws on a non-canonical list.
      CanonicalizeDacl(folderSecurity);

      string everyoneAccountName = GetEveryoneAccountName();
      // No inheritance flags are given, so the rule covers the folder itself; the file gets its
      // own rule from AddModifyRightForEveryone.
      folderSecurity.AddAccessRule(
        new FileSystemAccessRule(everyoneAccountName,
          FileSystemRights.Modify, AccessControlType.Allow));
      folderInfo.SetAccessControl(folderSecurity);
    }
    catch (Exception ex)
    {
      Trace.WriteLine(ex.Message);
      // Wrapped so that WriteEmptySerializaionFile classes it as NoAccessRights.
      throw new InstallServiceException(Resources.ErrorAddingAccessRightsException, ex);
    }
  }

  private static bool AddModifyRightForEveryone(string fileName, out Exception exception)
  {
    // Reports failure through the return value and the exception out parameter instead of
    // throwing.
    exception = null;
    bool success = false;
    FileInfo fileInfo = new FileInfo(fileName);
    try
    {
      FileSecurity fileSecurity = fileInfo.GetAccessControl();
      CanonicalizeDacl(fileSecurity);

      string everyoneAccountName = GetEveryoneAccountName();
      fileSecurity.AddAccessRule(
        new FileSystemAccessRule(everyoneAccountName,
          FileSystemRights.Modify, AccessControlType.Allow));
      fileInfo.SetAccessControl(fileSecurity);
      success = true;
    }
    catch (Exception ex)
    {
      Trace.WriteLine(ex.Message);
      exception = ex;
    }
    return success;
  }

  private static string GetEveryoneAccountName()
  {
    // Everyone account is determined by the Security Identifier of the well known
    // SidType "WorldSid"
    SecurityIdentifier sid =
      new SecurityIdentifier(WellKnownSidType.WorldSid, null);
    // The name is looked up from the well-known SID, so it follows the system language rather than
    // a fixed spelling.
    NTAccount ntAccount = sid.Translate(typeof (NTAccount)) as NTAccount;

    if (ntAccount != null)
    {
      return ntAccount.ToString();
    }
    // Empty when the translation gives no NT account; the callers' catch blocks handle any failure
    // that follows.
    return string.Empty;
  }

  /// <summary>
  /// Removes obsolete entries in the built .xml file
  /// </summary>
  private void RemoveObsoleteIntegrations()
  {
    bool retry;

    // Removing a link changes the list being enumerated, so the scan stops at the first removal
    // and starts over. Each pass removes at least that link, and the loop ends after a full pass
    // finds no link to an unknown root.
    do
    {
      retry = false;
      foreach (MatlabTornetecInstallationPair pair in matlabTornetecInstallationPairs)
      {
        // Root presence uses path comparison, so a link to C:\M\ still matches a detected C:\M.
        if (!ContainsPath(matlabInstallations, pair.MatlabInstallationRoot) &&
            !ContainsPath(customMatlabInstallations, pair.MatlabInstallationRoot))
        {
          // Drops every link to this root; the root itself is already absent from both lists.
          RemoveLocalMatlabInstallation(pair.MatlabInstallationRoot);
          retry = true;
          break;
        }
      }
    }
    while (retry);
  }

  private static bool CheckPathEqual(string path1, string path2)
  {
    try
    {
      // Full paths with trailing separators trimmed, compared ignoring case: C:\Tools\M\ and
      // c:\tools\m match. Relative paths resolve against the current directory.
      string cleanPath = Path.GetFullPath(path1).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      return string.Equals(cleanPath, Path.GetFullPath(path2).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception ex)
    {
      Trace.WriteLine(ex.Message);
      // When GetFullPath rejects a path, for example one with invalid characters or null, the raw
      // strings are compared ignoring case.
      return string.Equals(path1, path2, StringComparison.OrdinalIgnoreCase);
    }
  }

  private static bool ContainsPath(IEnumerable<string> pathList, string path)
  {
    bool retVal = false;

    // Linear scan that stops at the first entry CheckPathEqual accepts.
    foreach (string candidate in pathList)
    {
      if (CheckPathEqual(candidate, path))
      {
        retVal = true;
        break;
      }
    }

    return retVal;
  }
}
}
