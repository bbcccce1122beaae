/*
 * Checks whether a tracked application's process name matches a looked-up name and, if so, reads
 * the active document from a running COM object through late-bound dynamic call sites.
 * GetActiveDocument attaches to that object, goes from it to a window and then to a document,
 * returns null when a static string check on the document binds to true, and otherwise fills a
 * DocumentInfo with a group name, a name and a fixed type. The COM object is released in a finally
 * block on every path where attaching succeeded. Call sites are built once and kept in a static
 * cache for reuse. Every member and type name comes from StringTable, which builds an id-to-string
 * dictionary from an embedded resource stream on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using ManicTime;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio
{
  public class VisioPluginServiceConfigurator : IServiceConfigurator
  {
    #region IServiceConfigurator Members

    public void ConfigureServices(IServiceCollection services)
    {
      // Registered as a singleton, so every consumer of IDocumentRetreiver shares one
      // VisioRetriever instance.
      services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
    }

    #endregion
  }
  [DocumentRetreiver(DocumentCacheOption=DocumentCacheOption.CacheByDocumentName)]
  public class VisioRetriever : DocumentRetreiverBase
  {
    #region IDocumentRetreiver Members
    
    /// <summary>
    /// The comparison ignores letter case, so a process name that differs only in casing still
    /// matches.
    /// </summary>
    protected override bool CheckForProcess(ApplicationInfo application)
    {
      return string.Equals(application.ProcessName, StringTable.LookupString(21407), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The application argument is not used; the document is found through the running COM object
    /// instead.
    /// </summary>
    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
      return GetActiveDocument();
    }

    #endregion

    #region Private

   
    private const uint ComErrorCode = 2147549450;
    private DocumentInfo GetActiveDocument()
    {
      DocumentInfo result = null;
      object application = null;
      try
      {
        // If this throws, application stays null, the finally block skips the release, and the
        // exception reaches the caller.
        application = MarshalEx.GetActiveObject(StringTable.LookupString(21397));

        // Each site is created on first use through ??= and reused afterwards. The COM object is
        // first passed to a static method on ReflectionDynamicWrapperExtension, and the member is
        // then read from what that method returns.
        CallSiteCache.WrapperInvokeSite ??= CreateStaticCallSite(StringTable.LookupString(21494));
        CallSiteCache.FirstGetSite ??= CreateGetMemberSite(StringTable.LookupString(21479));
        object window = CallSiteCache.FirstGetSite.Target(CallSiteCache.FirstGetSite,
          CallSiteCache.WrapperInvokeSite.Target(CallSiteCache.WrapperInvokeSite, typeof(ReflectionDynamicWrapperExtension), application));

        // This repeats the same wrap-then-get pattern, starting from window, to reach document.
        CallSiteCache.SecondInvokeSite ??= CreateStaticCallSite(StringTable.LookupString(21494));
        CallSiteCache.SecondGetSite ??= CreateGetMemberSite(StringTable.LookupString(21451));
        object document = CallSiteCache.SecondGetSite.Target(CallSiteCache.SecondGetSite,
          CallSiteCache.SecondInvokeSite.Target(CallSiteCache.SecondInvokeSite, typeof(ReflectionDynamicWrapperExtension), window));

        CallSiteCache.StringCheckSite ??= CreateStaticCallSite(StringTable.LookupString(21444));
        CallSiteCache.NotOperationSite ??= CreateIsTrueSite();
        // The static string method's result goes through the IsTrue binder. When it is true, the
        // method returns null, and the finally block still releases the COM object.
        if (CallSiteCache.NotOperationSite.Target(CallSiteCache.NotOperationSite,
          CallSiteCache.StringCheckSite.Target(CallSiteCache.StringCheckSite, typeof(string), document)))
        {
          return null;
        }

        var documentInfo = new DocumentInfo();

        // The group name is a static Path method applied to the document, converted to string by a
        // dynamic conversion.
        CallSiteCache.GetFileNameSite ??= CreateStaticCallSite(StringTable.LookupString(21458));
        CallSiteCache.ConvertToStringSite ??= CreateConvertToStringSite();
        documentInfo.DocumentGroupName = CallSiteCache.ConvertToStringSite.Target(CallSiteCache.ConvertToStringSite,
          CallSiteCache.GetFileNameSite.Target(CallSiteCache.GetFileNameSite, typeof(Path), document));

        // This has its own conversion site, separate from ConvertToStringSite. It converts the
        // document itself to give DocumentName.
        CallSiteCache.ConvertNameSite ??= CreateConvertToStringSite();
        documentInfo.DocumentName = CallSiteCache.ConvertNameSite.Target(CallSiteCache.ConvertNameSite, document);

        documentInfo.DocumentType = StringTable.LookupString(21294);
        result = documentInfo;
      }
      finally
      {
        if (application != null)
        {
          // ResultDiscarded matches the Action site, which returns no value.
          CallSiteCache.ReleaseComObjectSite ??= CallSite<Action<CallSite, Type, object>>.Create(
            Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, StringTable.LookupString(21310), null, typeof(VisioRetriever), StaticCallArguments()));
          CallSiteCache.ReleaseComObjectSite.Target(CallSiteCache.ReleaseComObjectSite, typeof(Marshal), application);
        }
      }
      return result;
    }

    private static CSharpArgumentInfo[] StaticCallArguments()
    {
      // The first argument is flagged as a static type, so the binder treats the passed Type as
      // the class whose static method is called. The second argument binds by its runtime type.
      return new[]
      {
        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
      };
    }

    private static CallSite<Func<CallSite, Type, object, object>> CreateStaticCallSite(string methodName)
    {
      // typeof(VisioRetriever) is the context the binder uses to decide which members are
      // accessible.
      return CallSite<Func<CallSite, Type, object, object>>.Create(
        Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(VisioRetriever), StaticCallArguments()));
    }

    private static CallSite<Func<CallSite, object, object>> CreateGetMemberSite(string memberName)
    {
      return CallSite<Func<CallSite, object, object>>.Create(
        Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(VisioRetriever),
          new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
    }

    private static CallSite<Func<CallSite, object, bool>> CreateIsTrueSite()
    {
      return CallSite<Func<CallSite, object, bool>>.Create(
        Binder.UnaryOperation(CSharpBinderFlags.None, System.Linq.Expressions.ExpressionType.IsTrue, typeof(VisioRetriever),
          new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
    }

    private static CallSite<Func<CallSite, object, string>> CreateConvertToStringSite()
    {
      return CallSite<Func<CallSite, object, string>>.Create(
        Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(VisioRetriever)));
    }

    private readonly Dictionary<string, DocumentInfo> documents = new Dictionary<string, DocumentInfo>();

    private static class CallSiteCache
    {
      public static CallSite<Func<CallSite, Type, object, object>> WrapperInvokeSite;
      public static CallSite<Func<CallSite, object, object>> FirstGetSite;
      public static CallSite<Func<CallSite, Type, object, object>> SecondInvokeSite;
      public static CallSite<Func<CallSite, object, object>> SecondGetSite;
      public static CallSite<Func<CallSite, Type, object, object>> StringCheckSite;
      public static CallSite<Func<CallSite, object, bool>> NotOperationSite;
      public static CallSite<Func<CallSite, Type, object, object>> GetFileNameSite;
      public static CallSite<Func<CallSite, object, string>> ConvertToStringSite;
      public static CallSite<Func<CallSite, object, string>> ConvertNameSite;
      public static CallSite<Action<CallSite, Type, object>> ReleaseComObjectSite;
    }
    #endregion
  }
} 
internal sealed class StringTable
{
	private const int CharMask = 152;

	static public string LookupString(int id) { return ResourceTable.Instance.Lookup(id); }
	static public string DecryptChars(int key)
	{
		// Each character is XORed with both CharMask and key, walking from the last index down to
		// zero. With key 0, only CharMask changes the characters.
		char[] chars = "ÉÁýé".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			chars[index] = (char)(chars[index] ^ CharMask ^ key);
		}
		return new string(chars);
	}
	sealed private class ResourceTable
	{
		static private readonly StringTable.StringGetter Decryptor;
		static public readonly StringTable.ResourceTable Instance;
		private Dictionary<int, string> strings;
		/// <summary>
		/// Decryptor must be assigned before Instance, because the instance constructor calls it to
		/// get the resource name.
		/// </summary>
		static ResourceTable()
		{
			Decryptor = new StringTable.StringGetter(DecryptChars);
			Instance = new StringTable.ResourceTable();
		}
		private ResourceTable()
		{
			// The resource name is DecryptChars(0), and the stream passes through v.ep before it
			// is read.
			Stream stream = v.ep(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Decryptor.Invoke(0)));
			long length = stream.Length;
			BinaryReader reader = new BinaryReader(stream);
			strings = new Dictionary<int, string>();
			while (stream.Position < length)
			{
				// Each key comes from the stream offset before its string is read: (offset + 42)
				// XOR 21416. For example, the string at offset 0 gets 42 ^ 21416 = 21378. A
				// repeated key would make Add throw.
				strings.Add(((int)stream.Position + 42) ^ 21416, reader.ReadString());
			}
		}
		public string Lookup(int id)
		{
			// An id that is not in the table throws KeyNotFoundException.
			return strings[id];
		}
	}
	private delegate string StringGetter(int p0);
}
