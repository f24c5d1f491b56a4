/*
 * Runs as a host process that a browser extension drives over standard input and output: Main
 * loads settings, then loops reading length-prefixed JSON requests with ReadBuffer, passes each to
 * ProcessMessage, and writes one length-prefixed JSON reply per request with ReturnResult.
 * ProcessMessage fills in defaults for the optional request fields and checks the requesting
 * origin before any action that uses certificates, keys or card readers. If that origin is not
 * already allowed, it asks the user. It then calls one handler per action name. Most handlers pick
 * a certificate, by thumbprint or through a picker, perform one signing, encryption or listing
 * operation, and return a TxnResp whose text holds either the result or an error message. Static
 * state links the calls: LoadedUserSettings holds allowed and licensed sites and is saved by
 * WriteUserSettings, and nonce keeps the latest request's value so the reply can echo it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace BridaZo.Browser.Extension;
public class Program
{
	/// <summary>
	/// Folder for settings and logs under the roaming application data folder; the trailing
	/// backslash is part of the value, and Path.Combine appends file names after it.
	/// </summary>
	public static string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BridaZo\\");
	public static string UserSettingsFile = Path.Combine(AppDataPath, "UserSettings.json");
	/// <summary>
	/// Set from each parsed request in ProcessMessage and echoed by ReturnResult, so a reply to a
	/// request that failed to parse carries the previous request's nonce, or an empty one before
	/// the first request.
	/// </summary>
	private static string nonce = "";
	public static string UsersBrowser = "";
	public static string AppName = "BridaZo Browser Extension";
	/// <summary>
	/// One BouncyCastle parser shared by every call; GetPdfSignature uses it to turn the selected
	/// certificate's DER bytes into the BouncyCastle form that the PKCS7 helper takes.
	/// </summary>
	public static Org.BouncyCastle.X509.X509CertificateParser BCX509CertParser = new Org.BouncyCastle.X509.X509CertificateParser();
	/// <summary>
	/// Starts as an empty settings object and is replaced only when the settings file deserializes
	/// without throwing, so malformed JSON leaves this default in place. Handlers read and change
	/// it in memory and persist it through WriteUserSettings.
	/// </summary>
	public static UserSettings LoadedUserSettings = new UserSettings();

	public static async Task Main(string[] args)
	{
		// With no arguments the process does not serve a browser: on Windows it runs the bootstrap
		// step, and on any platform it exits without reading standard input.
		if (args.Length == 0)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				Tools.BootStrapSDExtensionWindows();
			return;
		}

		// Old logs are pruned only when the folder already existed; a newly created folder has
		// none.
		if (!Directory.Exists(AppDataPath))
			Directory.CreateDirectory(AppDataPath);
		else
			Tools.RemoveOldLogs();

		if (File.Exists(UserSettingsFile))
		{
			try
			{
				// Deserialize returns null for a file whose content is the JSON literal null,
				// which leaves LoadedUserSettings null; later reads mostly go through the ?.
				// operator.
				LoadedUserSettings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(UserSettingsFile));
			}
			catch (Exception)
			{
				// Ignore
			}
		}

		// Fire-and-forget: the update check runs on the thread pool, and its result and exceptions
		// are not observed, so message handling starts without waiting for it.
		_ = Task.Run(() =>
		{
			return CheckForUpdate.DoCheckForUpdate(false);
		});

		Tools.WriteLog("Entering in MAIN");

		TxnResp? txnResp;
		// ReadBuffer returns null at end of input or on a zero length prefix, which ends the loop
		// and the process.
		while ((txnResp = ReadBuffer()) != null)
		{
			// A failed read, meaning an exception inside ReadBuffer, stops the loop without
			// sending a reply.
			if (!txnResp.IsSuccess || txnResp.TxnOutcome == null)
				break;
			SDExtReq? InData = null;
			try
			{
				InData = JsonSerializer.Deserialize<SDExtReq>(txnResp.TxnOutcome);
			}
			catch (JsonException e)
			{
				// A malformed request still gets a reply: the JSON error text is sent back as a
				// failed result, and the loop continues with the next message.
				txnResp = new TxnResp { IsSuccess = false, TxnOutcome = e.Message };
			}
			if (InData != null)
				txnResp = await ProcessMessage(InData);
			// Exactly one reply is written per successfully read message, including exit, before
			// the loop decides whether to stop.
			ReturnResult(txnResp);
			if (InData?.action == "exit")
				break;
		}
	}

	public static TxnResp ReadBuffer()
	{
		// Reads one request frame: a 4-byte length followed by that many UTF-8 bytes of JSON.
		// BitConverter decodes the length in this machine's byte order; on a little-endian host
		// the bytes 2C 01 00 00 give 300.
		TxnResp txnResponse = new TxnResp { IsSuccess = true };
		try
		{
			Tools.WriteLog("IN ReadBuffer()");
			Stream inputStream = Console.OpenStandardInput();
			int InDataLen = 0;

			// The length and the message may come in several pieces; only this message's bytes are read
			int ReadFully(byte[] data)
			{
				// Keeps calling Read until the buffer is full or the stream reports end of input
				// by returning 0, so a frame split across several reads is put back together. The
				// return value is the count actually read, which is below the buffer size only at
				// end of input.
				int read = 0;
				for (int n; read < data.Length; read += n)
					if ((n = inputStream.Read(data, read, data.Length - read)) == 0)
						break;
				return read;
			}

			byte[] InDataArr = new byte[4];
			// Fewer than four bytes means input ended before or inside the prefix, which is
			// treated like end of input.
			if (ReadFully(InDataArr) < 4)
				return null;
			InDataLen = BitConverter.ToInt32(InDataArr, 0);
			// A zero length is treated as a stop signal rather than as an empty message.
			if (InDataLen == 0)
				return null;

			byte[] buffer = new byte[InDataLen];
			// If input ends early, only the bytes actually read are decoded, so a truncated frame
			// yields truncated JSON, which the caller's deserialize rejects.
			int bytesRead = ReadFully(buffer);
			txnResponse.TxnOutcome = Encoding.UTF8.GetString(buffer, 0, bytesRead);
			Tools.WriteLog("In BufferData: " + txnResponse.TxnOutcome);
			inputStream.Close();
		}
		catch (Exception e)
		{
			// Exceptions become a failed TxnResp instead of propagating, so Main sees a failure
			// and breaks its loop.
			txnResponse.TxnOutcome = e.Message;
			txnResponse.IsSuccess = false;
			Tools.WriteLog($"ReadBuffer() Exception: {e}");
		}
		return txnResponse;
	}

	public static void ReturnResult(TxnResp txnResp)
	{
		// Wraps the handler result in the reply envelope: status_cd is 1 for success and 0 for
		// failure, failure text gets the SDHost Error: prefix, and the current nonce is echoed.
		SDExtResp returnJd = new SDExtResp();
		if (!txnResp.IsSuccess)
			Tools.WriteLog("ReturnResult: IsSuccess is False: " + txnResp.TxnOutcome);
		returnJd.status_cd = txnResp.IsSuccess == true? 1 : 0;
		returnJd.result = txnResp.IsSuccess == true ? txnResp.TxnOutcome : "SDHost Error: " + txnResp.TxnOutcome;
		returnJd.nonce = nonce;
		try
		{
			var outputJson = JsonSerializer.Serialize(returnJd, Tools.RelaxedJsonEscaping);
			var outputBytes = Encoding.UTF8.GetBytes(outputJson);
			var stdout = Console.OpenStandardOutput();
			// The length prefix is written least significant byte first on every platform; for a
			// 300-byte reply the bytes are 2C 01 00 00. Flushing after the body lets the reader
			// get the whole frame at once.
			stdout.WriteByte((byte)(outputBytes.Length & 0xFF));
			stdout.WriteByte((byte)((outputBytes.Length >> 8) & 0xFF));
			stdout.WriteByte((byte)((outputBytes.Length >> 16) & 0xFF));
			stdout.WriteByte((byte)((outputBytes.Length >> 24) & 0xFF));
			stdout.Write(outputBytes, 0, outputBytes.Length);
			stdout.Flush();
		}
		catch (Exception ex)
		{
			// A write failure is only logged, so the caller cannot tell that the reply was not
			// sent.
			Tools.WriteLog($"ReturnResult() Exception: {ex}");
		}
	}

	public static async Task<TxnResp> ProcessMessage(SDExtReq InData)
	{
		// Every handler starts from a failed response; only the exit and default branches build
		// their reply here.
		TxnResp txnResp = new TxnResp
		{
			IsSuccess = false
		};

		string text = InData.text ?? "";
		string action = InData.action ?? "";

		// For certificate selection commands
		string hash = InData.hash ?? "";
		string CertThumbPrint = InData.certThumbPrint ?? "";
		string hashAlgorithm = InData.hashAlgorithm ?? "";

		string AuthToken = InData.authToken ?? "";
		string PAN = InData.PAN ?? "";
		string XmlSignParms = InData.xmlSignParms ?? "";
		string XmlDoc = InData.xmlDoc ?? "";
		string B64Data = InData.b64Data ?? "";
		bool UseOAEPPadding = InData.useOAEPPadding ?? false;
		// Numeric request fields are cast directly to the .NET enums, so the caller sends each
		// enum's numeric value. Absent fields fall back to DigitalSignature key usage,
		// end-certificate-only inclusion and no revocation checking.
		X509KeyUsageFlags X509KeyUsage = X509KeyUsageFlags.DigitalSignature;
		if (InData.keyUsageFilter != null)
			X509KeyUsage = (X509KeyUsageFlags)InData.keyUsageFilter;

		X509IncludeOption CertIncludeOptions = X509IncludeOption.EndCertOnly;
		if (InData.certIncludeOptions != null)
			CertIncludeOptions = (X509IncludeOption)InData.certIncludeOptions;

		X509RevocationMode X509RevokeMode = X509RevocationMode.NoCheck;
		if (InData.x509RevocationMode != null)
			X509RevokeMode = (X509RevocationMode)InData.x509RevocationMode;

		bool ShowExpired = InData.showExpired ?? false;

		string PKCS11Lib = InData.PKCS11Lib ?? "";
		string certSubject = InData.certSubject ?? ""; // For CSR generation
		string certIssuer = InData.certIssuer ?? ""; // For CertImport accept only certs issued by certIssuer
		// Absent optional fields fall back to 2048-bit keys, no forced PIN change, and listing
		// only connected readers.
		ulong keyBits = InData.keyBits ?? 2048;
		bool forceUserPinChangeIfDefault = InData.forceUserPinChangeIfDefault ?? false;
		string extensions = InData.extensions ?? "";
		bool onlyConnected = InData.onlyConnected ?? true;

		// Stored in the static field here, before any early return, so ReturnResult echoes this
		// request's nonce whichever branch answers.
		nonce = InData.nonce ?? "";
		string SubRequestOriginURL = InData.origin ?? "";
		string ToVerifyLicSite = InData.forLicSite ?? "";
		UsersBrowser = InData.browser ?? "";

		// A missing algorithm name defaults to SHA256, and dashes are removed, so SHA-256 becomes
		// SHA256 before it reaches the signing helpers.
		if (string.IsNullOrEmpty(hashAlgorithm))
			hashAlgorithm = "SHA256";
		else
			hashAlgorithm = hashAlgorithm.Replace("-", "");

		// Keys, certificates and cards are used only for sites that the user allows
		if (OriginGuardedActions.Contains(action) && LoadedUserSettings?.AllowedSites?.Any(site => site.Origin == SubRequestOriginURL) != true)
		{
			// The prompt is skipped only when an allowed entry's Origin equals the request origin
			// exactly. A null settings object or a null list counts as not allowed, so the user is
			// asked. Actions outside OriginGuardedActions, such as licence queries and host
			// details, never prompt.
			TxnResp confirmResp = ConfirmReqOrigin(SubRequestOriginURL);
			if (!confirmResp.IsSuccess)
				return confirmResp;
		}

		switch (action)
		{
			case "GetOrAllowLicensedSites":
				// The list is created on demand so that the Count test below works after loading a
				// settings file without licensed sites.
				if (LoadedUserSettings?.LicensedSites == null)
					LoadedUserSettings.LicensedSites = new List<LicensedSitesLicSrvResp>();

				if (LoadedUserSettings.LicensedSites.Count == 0) // No Licensed Site List present in User Device, use the requesting origin
					return await GetOrAllowLicensedSites(SubRequestOriginURL);

				// When sites are already stored, forLicSite picks the lookup, and an empty
				// forLicSite lists every stored site.
				return await GetOrAllowLicensedSites(ToVerifyLicSite);
			case "DeleteLicensedSite":
				return DeleteLicensedSite(ToVerifyLicSite);
			case "SignHashCms":
				return GetCmsSignature(hash, hashAlgorithm, CertIncludeOptions, CertThumbPrint, X509RevokeMode);
			case "ITReturnSign":
				return GetITReturnSignature(hash, PAN, hashAlgorithm, CertThumbPrint, X509RevokeMode);
			case "IceGateSignJson":
				return GetIceGateSignature(B64Data, CertThumbPrint, X509RevokeMode);
			case "GetCertificates":
				return GetCertificates(ShowExpired, X509KeyUsage, X509RevokeMode);
			case "GetSelCertFromToken":
				return GetSelCertFromToken(CertThumbPrint, ShowExpired, X509KeyUsage, X509RevokeMode);
			case "PdfSignFromToken":
				return GetPdfSignature(hash, CertThumbPrint, hashAlgorithm, X509RevokeMode);
			case "SignAuthToken":
				return SignAuthToken(AuthToken, hashAlgorithm, CertThumbPrint, ShowExpired, X509RevokeMode);
			case "SignHash":
				return SignHash(hash, hashAlgorithm, CertThumbPrint, X509RevokeMode);
			case "SignXML":
				return SignXML(XmlDoc, XmlSignParms, CertThumbPrint, X509RevokeMode);
			case "EncryptB64Data":
				return EncryptB64Data(B64Data, UseOAEPPadding, CertThumbPrint, ShowExpired, X509KeyUsage, X509RevokeMode);
			case "DecryptB64Data":
				return DecryptB64Data(B64Data, UseOAEPPadding, CertThumbPrint, ShowExpired, X509KeyUsage, X509RevokeMode);
			case "GetPCSCReaders":
				return WinSCard.GetPCSCReaders(onlyConnected);
			case "GenCSR":
				// A library name starting with Microsoft selects MSCertDownloader, with keyBits
				// narrowed to int. Any other value, including an empty one, goes to
				// PKCS11CertDownloader, which also receives the PIN-change flag.
				if (PKCS11Lib.StartsWith("Microsoft"))
					return MSCertDownloader.GenCertSignRequest(PKCS11Lib, certSubject, (int)keyBits, hashAlgorithm, extensions);
				else
					return PKCS11CertDownloader.GenCertSignRequest(PKCS11Lib, certSubject, keyBits, hashAlgorithm, forceUserPinChangeIfDefault, extensions);
			case "ImportCER":
				if (PKCS11Lib.StartsWith("Microsoft"))
					return MSCertDownloader.ImportCertificate(PKCS11Lib, certIssuer, B64Data);
				else
					return PKCS11CertDownloader.ImportCertificate(PKCS11Lib, certIssuer, B64Data);
			case "GetHostDetails":
				return GetHostDetails();
			case "FlushCSPPIN":
				return CSPUtils.FlushCSPPIN(CertThumbPrint);
			case "GetSiteKey":
				return Tools.GetServerBoundSiteKey();
			case "UpdateExtHost":
				// The same update routine runs in the background at startup; here it is called
				// with true, and its result becomes the reply.
				return CheckForUpdate.DoCheckForUpdate(true);
			case "GetSCDetailsAndCerts":
				return PKCS11SCUtils.GetSCDetailsAndCerts(PKCS11Lib);
			// exit succeeds here, and Main stops its loop after sending this reply.
			case "exit":
				txnResp.IsSuccess = true;
				txnResp.TxnOutcome = "exit";
				return txnResp;
			default:
				// Unknown actions fail; a non-empty text field is echoed back as the failure text
				// in place of the not-supported message.
				if (!string.IsNullOrEmpty(text))
					txnResp.TxnOutcome = text;
				else
					txnResp.TxnOutcome = "Action '" + action + "' Not supported on Windows (.NET Host) Platform.";
				return txnResp;
		}
	}

	/// <summary>
	/// Actions that use certificates, private keys, smartcards or card readers; ProcessMessage
	/// needs an approved origin before it dispatches any of them.
	/// </summary>
	static readonly string[] OriginGuardedActions = { "SignHashCms", "ITReturnSign", "IceGateSignJson", "GetCertificates", "GetSelCertFromToken", "PdfSignFromToken", "SignAuthToken",
		"SignHash", "SignXML", "EncryptB64Data", "DecryptB64Data", "GetPCSCReaders", "GenCSR", "ImportCER", "FlushCSPPIN", "GetSCDetailsAndCerts" };

	/// <summary>
	/// Asks the user whether the requesting site may use keys, certificates or smartcards: Deny, Allow Once or Always Allow
	/// </summary>
	public static TxnResp ConfirmReqOrigin(string Origin)
	{
		// Returns success for any dialog result other than Cancel. Only Yes adds the origin to
		// AllowedSites and saves settings, so other non-cancel results approve this one request,
		// and the user is asked again next time. Errors while showing the dialog become a failed
		// response.
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			using (frmConfirmReqOrigin frmConfirm = new frmConfirmReqOrigin())
			{
				frmConfirm.lblOriginSite.Text = Origin;
				System.Windows.Forms.DialogResult choice = frmConfirm.ShowDialog();
				if (choice == System.Windows.Forms.DialogResult.Cancel)
				{
					responseData.TxnOutcome = "Request from site " + Origin + " denied by the user.";
					return responseData;
				}
				if (choice == System.Windows.Forms.DialogResult.Yes)
				{
					if (LoadedUserSettings.AllowedSites == null)
						LoadedUserSettings.AllowedSites = new List<AllowedSitesItem>();
					LoadedUserSettings.AllowedSites.Add(new AllowedSitesItem { Origin = Origin });
					WriteUserSettings();
				}
				responseData.IsSuccess = true;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"ConfirmReqOrigin() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static async Task<TxnResp> GetOrAllowLicensedSites(string Website)
	{
		// Replies with a JSON array of licence entries: one for a named site, or one per stored
		// site when Website is empty.
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			List<LicensedSitesSDHostResp> licensedSitesSDHostResps = new List<LicensedSitesSDHostResp>();

			// Placeholder result built from the unmodified argument, so when nothing replaces it
			// the reply keeps the scheme as given.
			LicensedSitesSDHostResp currentReq = new LicensedSitesSDHostResp
			{
				Website = Website,
				LicStatus = "Not Licensed",
				Features = ""
			};

			if (!string.IsNullOrEmpty(Website))
			{
				Website = Website.Replace("https://", "").Replace("http://", "");
				LicensedSitesLicSrvResp? foundLicReq = LoadedUserSettings?.LicensedSites?.FirstOrDefault(ss => ss.Website == Website);

				if (foundLicReq == null)
				{
					// On a cache miss the licence server is asked once, and a successful response
					// is stored and saved, so later calls for the same site are answered from
					// settings without a network call.
					TxnResp<LicensedSitesLicSrvResp> txnRespSrv = await CheckLicenseAPI.CheckSiteLicense(Website);
					if (txnRespSrv.IsSuccess)
					{
						LoadedUserSettings?.LicensedSites.Add(txnRespSrv.RespObj);
						WriteUserSettings();

						// A successful fetch without a token leaves the Not Licensed placeholder
						// as the result.
						if (txnRespSrv.RespObj?.LicJwtToken != null)
							currentReq = SDVerifyJWT.GetClaimsByValidatingLicJWT(Website, txnRespSrv.RespObj.LicJwtToken);
					}
					else
					{
						// A failed fetch is reported inside a successful reply with the Fetch Lic
						// Failed status; the site is not cached, so the next call asks the server
						// again.
						currentReq = new LicensedSitesSDHostResp
						{
							Website = Website,
							LicStatus = "Fetch Lic Failed",
							Features = ""
						};
					}
				}
				else if (foundLicReq.LicJwtToken != null)
					currentReq = SDVerifyJWT.GetClaimsByValidatingLicJWT(Website, foundLicReq.LicJwtToken);
				licensedSitesSDHostResps.Add(currentReq);
			}
			else
			{
				// Each stored entry is checked again from its token on every call; entries without
				// a token are listed as Not Licensed.
				foreach (LicensedSitesLicSrvResp storedLicSite in LoadedUserSettings?.LicensedSites)
				{
					if (storedLicSite.LicJwtToken != null)
						currentReq = SDVerifyJWT.GetClaimsByValidatingLicJWT(storedLicSite.Website, storedLicSite.LicJwtToken);
					else
					{
						currentReq = new LicensedSitesSDHostResp
						{
							Website = storedLicSite.Website,
							LicStatus = "Not Licensed",
							Features = ""
						};
					}
					licensedSitesSDHostResps.Add(currentReq);
				}
			}

			// The list holds exactly the requested site when one is named, and is an empty array
			// when none is named and none is stored.
			responseData.TxnOutcome = JsonSerializer.Serialize(licensedSitesSDHostResps);
			responseData.IsSuccess = true;
		}
		catch (Exception e)
		{
			Tools.WriteLog($"GetOrAllowLicensedSites() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp DeleteLicensedSite(string ToDelLicSite)
	{
		// Removes the first stored entry whose Website equals the argument exactly, without
		// stripping a scheme, then saves settings and reports success.
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			if (LoadedUserSettings != null)
			{
				LoadedUserSettings.LicensedSites.Remove(LoadedUserSettings?.LicensedSites?.FirstOrDefault(ss => ss.Website == ToDelLicSite));
				WriteUserSettings();
				responseData.IsSuccess = true;
				responseData.TxnOutcome = "Site: " + ToDelLicSite + " removed from WebsiteLicense list from user's device.";
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"DeleteLicensedSite() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp GetCmsSignature(string hash, string hashAlgorithm, X509IncludeOption CertIncludeOptions, string CertThumbPrint, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			// The hash argument is not Base64-decoded: its UTF-8 text bytes become the CMS
			// content. Because ContentInfo is passed without the detached flag, that content is
			// embedded in the encoded message.
			byte[] hashBytes = Encoding.UTF8.GetBytes(hash);
			ContentInfo contInfo = new ContentInfo(hashBytes);

			SignedCms cms = new SignedCms(contInfo);

			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, false, X509KeyUsageFlags.DigitalSignature);
			if (selCertResp.IsSuccess)
			{
				// The digest algorithm comes from the normalized name, such as SHA256, resolved to
				// an Oid by friendly name; IncludeOption controls how much of the chain goes into
				// the signature.
				CmsSigner cmsSigner = new CmsSigner(selCertResp.SelCertficate)
				{
					DigestAlgorithm = new System.Security.Cryptography.Oid(hashAlgorithm),
					IncludeOption = CertIncludeOptions
				};
				cms.ComputeSignature(cmsSigner, true);
				byte[] CmsSigned = cms.Encode();
				// The result is the Base64 DER encoding of the complete SignedCms.
				responseData.TxnOutcome = Convert.ToBase64String(CmsSigned);
				responseData.IsSuccess = true;
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"GetGSTReturnSignature() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp GetITReturnSignature(string hash, string PAN, string hashAlgorithm, string CertThumbPrint, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			// Selection goes through GetPANCertificate, which receives the PAN as well as the
			// thumbprint; the Base64 hash is then decoded and signed as a precomputed digest with
			// the named algorithm.
			SelCertResp selCertResp = ShowOrSelectCert.GetPANCertificate(PAN, CertThumbPrint, X509RevokeMode);
			if (selCertResp.IsSuccess)
			{
				byte[] signedHash = CertUtils.SignHash(Convert.FromBase64String(hash), selCertResp.SelCertficate, hashAlgorithm);
				responseData.IsSuccess = true;
				responseData.TxnOutcome = Convert.ToBase64String(signedHash);
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"GetITReturnSignature() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp GetIceGateSignature(string B64Data, string CertThumbPrint, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, false, X509KeyUsageFlags.DigitalSignature);
			if (selCertResp.IsSuccess)
			{
				// The decoded payload is first hashed with SHA-256. That 32-byte digest, not the
				// payload, goes to SignData with the SHA1 name, which is fixed here regardless of
				// the request's hashAlgorithm.
				byte[] jsonReqHash = SHA256.Create().ComputeHash(Convert.FromBase64String(B64Data));
				byte[] signedHash = CertUtils.SignData(jsonReqHash, selCertResp.SelCertficate, "SHA1");
				responseData.TxnOutcome = Convert.ToBase64String(signedHash);
				responseData.IsSuccess = true;
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"GetIceGateSignature() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	/// <summary>
	/// Lists personal-store certificates for the page without opening any UI.
	/// </summary>
	public static TxnResp GetCertificates(bool ShowExpired, X509KeyUsageFlags X509KeyUsage, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			using X509Store CurrentUserStore = new X509Store(StoreLocation.CurrentUser);
			CurrentUserStore.Open(OpenFlags.ReadOnly);
			// The last argument is validOnly, so ShowExpired false keeps only currently valid
			// certificates; the key usage filter defaults to DigitalSignature in ProcessMessage.
			X509Certificate2Collection certCollection = CurrentUserStore.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsage, !ShowExpired);
			if (certCollection.Count == 0)
			{
				responseData.TxnOutcome = "No Certificates found.";
				return responseData;
			}

			List<GetCertificatesAttribs> AvalCertList = new List<GetCertificatesAttribs>();

			foreach (X509Certificate2 cert in certCollection)
			{
				// Certificates without an associated private key are skipped.
				if (cert != null && cert.HasPrivateKey)
				{
					using X509Chain certChain = new X509Chain
					{
						ChainPolicy = new X509ChainPolicy
						{
							RevocationFlag = X509RevocationFlag.EntireChain,
							RevocationMode = X509RevokeMode,
							VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreCtlNotTimeValid | X509VerificationFlags.IgnoreNotTimeNested |
					X509VerificationFlags.IgnoreInvalidBasicConstraints | X509VerificationFlags.IgnoreWrongUsage |
					X509VerificationFlags.IgnoreInvalidName | X509VerificationFlags.IgnoreInvalidPolicy |
					X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
					X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
					X509VerificationFlags.IgnoreRootRevocationUnknown
						}
					};
					// The chain must build under a policy that ignores time validity, usage, name,
					// policy and unknown revocation status. A certificate is therefore dropped for
					// a chain that fails on other grounds, or for a known revocation when
					// revocation checking is on.
					var doSecurityChecks = certChain.Build(cert);
					{
						if (doSecurityChecks)
						{
							// Expiry is formatted as day, abbreviated month name and four-digit
							// year in the current culture.
							GetCertificatesAttribs certAttribs = new GetCertificatesAttribs
							{
								CertThumbprint = cert.Thumbprint,
								CertExp = cert.NotAfter.ToString("dd-MMM-yyyy")
							};
							var certDN = CertUtils.GetSubjectParts(cert);
							certAttribs.CertEMail = cert.GetNameInfo(X509NameType.EmailName, false);
							// Only the first CN and the first O part of the subject are reported.
							certAttribs.CertName = certDN.FirstOrDefault(p => p.Key == "CN").Value;
							certAttribs.CertOrg = certDN.FirstOrDefault(p => p.Key == "O").Value;
							AvalCertList.Add(certAttribs);
						}
					}
				}
			}
			responseData.IsSuccess = true;
			// An empty array is still a success when certificates matched the filter but none had
			// a private key and a chain that builds; only a filter with no matches fails.
			responseData.TxnOutcome = JsonSerializer.Serialize(AvalCertList);
		}
		catch (Exception e)
		{
			// The inner exception's message, if any, is added after the outer one.
			responseData.TxnOutcome = e.Message + " " + e.InnerException?.Message;
			Tools.WriteLog($"GetCertificates() Exception: {responseData.TxnOutcome}{Environment.NewLine}{e}");
		}
		return responseData;
	}

	private static TxnResp GetSelCertFromToken(string CertThumbPrint, bool ShowExpired, X509KeyUsageFlags X509KeyUsage, X509RevocationMode X509RevokeMode)
	{
		TxnResp txnResp = new TxnResp { IsSuccess = false };
		SelCertAttribs? selCertAttribs = null; ;
		// Selection uses the request's ShowExpired and key usage filter, unlike most signing
		// handlers, which pass false and DigitalSignature.
		SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, ShowExpired, X509KeyUsage);
		if (selCertResp.IsSuccess)
		{
			// Returns the selected certificate's public details: subject, thumbprint, Base64 raw
			// public key value, Base64 DER certificate, validity period and email.
			selCertAttribs = new SelCertAttribs
			{
				SelCertSubject = selCertResp.SelCertficate.Subject,
				CertThumbPrint = selCertResp.SelCertficate.Thumbprint,
				PublicKey = Convert.ToBase64String(selCertResp.SelCertficate.PublicKey.EncodedKeyValue.RawData),
				Cert = Convert.ToBase64String(selCertResp.SelCertficate.RawData),
				ValidFrom = selCertResp.SelCertficate.NotBefore,
				ExpDate = selCertResp.SelCertficate.NotAfter,
				eMail = selCertResp.SelCertficate.GetNameInfo(X509NameType.EmailName, false)

			};
			txnResp.IsSuccess = true;
			txnResp.TxnOutcome = JsonSerializer.Serialize(selCertAttribs);
		}
		else
		{
			txnResp.TxnOutcome = selCertResp.TxnOutcome;
		}
		return txnResp;
	}

	public static TxnResp GetPdfSignature(string Hash, string CertThumbPrint, string hashAlgorithm, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			// The incoming value is the document digest that the PDF signature covers; it is
			// decoded first, so malformed Base64 fails before any certificate prompt.
			byte[] FirstHash = Convert.FromBase64String(Hash);
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, false, X509KeyUsageFlags.DigitalSignature);
			if (selCertResp.IsSuccess)
			{
				// These steps must stay in order: the authenticated attributes are built around
				// the document hash, their DER encoding is what the certificate's key signs, and
				// the same attribute set is passed again so the encoded PKCS7 matches the signed
				// bytes.
				PKCS7 pdfPKCS7 = new PKCS7([BCX509CertParser.ReadCertificate(selCertResp.SelCertficate.RawData)], hashAlgorithm);
				Org.BouncyCastle.Asn1.DerSet authenticatedAttributeSet = pdfPKCS7.GetAuthenticatedAttributeSet(FirstHash, hashAlgorithm, null);
				byte[] SignedHash = CertUtils.SignData(authenticatedAttributeSet.GetEncoded("DER"), selCertResp.SelCertficate, hashAlgorithm);
				responseData.TxnOutcome = Convert.ToBase64String(pdfPKCS7.GetEncodedPKCS7(SignedHash, authenticatedAttributeSet, "1.2.840.113549.1.1.1", null));
				responseData.IsSuccess = true;
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"GetPdfSignature() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp SignAuthToken(string AuthToken, string hashAlgorithmName, string CertThumbPrint, bool ShowExpired, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		// The token text's UTF-8 bytes are handed to CertUtils.SignData as they are; nothing is
		// decoded or hashed here.
		byte[] AuthTokenHash = Encoding.UTF8.GetBytes(AuthToken);
		try
		{
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, ShowExpired, X509KeyUsageFlags.DigitalSignature);
			if (selCertResp.IsSuccess)
			{
				byte[] SignedData = CertUtils.SignData(AuthTokenHash, selCertResp.SelCertficate, hashAlgorithmName);
				responseData.TxnOutcome = Convert.ToBase64String(SignedData);
				responseData.IsSuccess = true;
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"SignAuthToken() Exception: {e}");
			// Errors carry the inner exception message, if any, after a dash.
			responseData.TxnOutcome = e.Message + "  - " + e.InnerException?.Message;
		}
		return responseData;
	}

	public static TxnResp SignHash(string Hash, string hashAlgorithmName, string CertThumbPrint, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			// Decoded before certificate selection, so invalid Base64 is reported without
			// prompting the user.
			byte[] HashedData = Convert.FromBase64String(Hash);
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, false, X509KeyUsageFlags.DigitalSignature);
			if (selCertResp.IsSuccess)
			{
				// The decoded bytes go to CertUtils.SignHash as an already computed digest, paired
				// with the algorithm name.
				byte[] SignedData = CertUtils.SignHash(HashedData, selCertResp.SelCertficate, hashAlgorithmName);
				responseData.TxnOutcome = Convert.ToBase64String(SignedData);
				responseData.IsSuccess = true;
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"SignHash() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp SignXML(string XmlDoc, string XmlSignParms, string CertThumbPrint, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, false, X509KeyUsageFlags.DigitalSignature);
			// Certificate selection comes before parameter validation, so a missing XmlSignParms
			// is reported only after a certificate has been chosen.
			if (!selCertResp.IsSuccess)
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
				return responseData;
			}
			if (string.IsNullOrEmpty(XmlSignParms))
			{
				responseData.TxnOutcome = "XmlSignParms is required.";
				return responseData;
			}

			XmlDocument xmlSignDoc = new XmlDocument();
			// XmlDoc is Base64 of the XML bytes; loading from a stream lets XmlDocument detect the
			// encoding from the declaration or byte order mark.
			using (MemoryStream xmlDocMemStream = new MemoryStream(Convert.FromBase64String(XmlDoc)))
			{
				xmlSignDoc.Load(xmlDocMemStream);
				System.Security.Cryptography.Xml.SignedXml SXML = new System.Security.Cryptography.Xml.SignedXml(xmlSignDoc);
				System.Security.Cryptography.Xml.KeyInfo keyInfo = new System.Security.Cryptography.Xml.KeyInfo();
				// The signing key is taken as RSA from the certificate, and the same certificate
				// supplies the public key written into KeyInfo below.
				SXML.SigningKey = selCertResp.SelCertficate.GetRSAPrivateKey();

				XMLSignParms? xmlSignParm = JsonSerializer.Deserialize<XMLSignParms>(XmlSignParms);
				if (xmlSignParm != null)
				{
					// The include option arrives as an enum member name such as EndCertOnly; an
					// unknown name makes Enum.Parse throw, and the error becomes the reply.
					System.Security.Cryptography.Xml.KeyInfoX509Data keyInfoData = new System.Security.Cryptography.Xml.KeyInfoX509Data(selCertResp.SelCertficate, (X509IncludeOption)Enum.Parse(typeof(X509IncludeOption), xmlSignParm.X509IncludeOption));
					keyInfo.AddClause(keyInfoData);
					keyInfo.AddClause(new System.Security.Cryptography.Xml.RSAKeyValue(selCertResp.SelCertficate.GetRSAPublicKey()));
					SXML.KeyInfo = keyInfo;
					// Absent method URIs are stored as empty strings.
					SXML.SignedInfo.CanonicalizationMethod = xmlSignParm.CanonicalizationMethod ?? "";
					SXML.SignedInfo.SignatureMethod = xmlSignParm.SignatureMethod ?? "";
					// Each requested reference becomes one signed Reference with its URI (an empty
					// URI means the whole document), digest method and transforms; all of them are
					// added before ComputeSignature.
					foreach (XmlReference xmlRef in xmlSignParm.XmlReferences)
					{
						System.Security.Cryptography.Xml.Reference XmlReference = new System.Security.Cryptography.Xml.Reference();
						XmlReference.Uri = xmlRef.Uri ?? "";
						XmlReference.DigestMethod = xmlRef.DigestMethod;
						AddTransformsToReference(xmlRef, XmlReference);
						SXML.AddReference(XmlReference);
					}
					SXML.ComputeSignature();
					responseData.IsSuccess = true;
					// Complete mode appends the Signature element to the document root and returns
					// the whole document as Base64; otherwise only the Signature element's XML
					// text is returned, without Base64.
					if (xmlSignParm.ReturnCompleteSignedXML)
					{
						xmlSignDoc.DocumentElement?.AppendChild(SXML.GetXml());
						MemoryStream OutXmlDocMemStream = new MemoryStream();
						xmlSignDoc.Save(OutXmlDocMemStream);
						responseData.TxnOutcome = Convert.ToBase64String(OutXmlDocMemStream.ToArray());
					}
					else
					{
						responseData.TxnOutcome = SXML.GetXml().OuterXml;
					}
				}
				else
				{
					responseData.TxnOutcome = "Parsing XMLSignParms produced null object.";
				}
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"SignXML() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	private static void AddTransformsToReference(XmlReference xmlRef, System.Security.Cryptography.Xml.Reference Ref)
	{
		// Transforms are added in list order, which is the order they apply to the reference;
		// unrecognized names fall to default and are skipped without error.
		foreach (string found_transform in xmlRef.Transforms)
		{
			switch (found_transform)
			{
				case "XmlDecryptionTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDecryptionTransform());
					break;
				case "XmlDsigBase64Transform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigBase64Transform());
					break;
				case "XmlDsigC14NTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigC14NTransform());
					break;
				case "XmlDsigC14NWithCommentsTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigC14NWithCommentsTransform());
					break;
				case "XmlDsigEnvelopedSignatureTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform());
					break;
				case "XmlDsigExcC14NTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());
					break;
				case "XmlDsigExcC14NWithCommentsTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NWithCommentsTransform());
					break;
				case "XmlDsigXPathTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigXPathTransform());
					break;
				case "XmlDsigXsltTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlDsigXsltTransform());
					break;
				case "XmlLicenseTransform":
					Ref.AddTransform(new System.Security.Cryptography.Xml.XmlLicenseTransform());
					break;
				default:
					break;
			}
		}
	}

	public static TxnResp EncryptB64Data(string B64Data, bool UseOAEPPadding, string CertThumbPrint, bool ShowExpired, X509KeyUsageFlags X509KeyUsage, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			// Selection happens before the input is decoded, so malformed Base64 is reported after
			// any certificate prompt.
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, ShowExpired, X509KeyUsage);
			byte[] bytesToEncrypt = Convert.FromBase64String(B64Data);
			if (selCertResp.IsSuccess)
			{
				RSA? rsa = selCertResp.SelCertficate.GetRSAPublicKey();
				if (rsa != null)
				{
					// OAEP uses SHA-256 as its hash; otherwise PKCS#1 v1.5 padding is used. The
					// input must fit in one RSA block, so a 2048-bit key with PKCS#1 takes at most
					// 256 - 11 = 245 bytes; larger input throws and becomes the error reply.
					byte[] bytesEncrypted = rsa.Encrypt(bytesToEncrypt, UseOAEPPadding ? RSAEncryptionPadding.OaepSHA256 : RSAEncryptionPadding.Pkcs1);
					responseData.TxnOutcome = Convert.ToBase64String(bytesEncrypted);
					responseData.IsSuccess = true;
				}
				else
					responseData.TxnOutcome = "Selected Certificate don't have RSA public key.";
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"EncryptB64Data() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp DecryptB64Data(string B64Data, bool UseOAEPPadding, string CertThumbPrint, bool ShowValidOnly, X509KeyUsageFlags X509KeyUsage, X509RevocationMode X509RevokeMode)
	{
		TxnResp responseData = new TxnResp { IsSuccess = false };
		try
		{
			Tools.WriteLog("Entered function DecryptB64Data");
			SelCertResp selCertResp = ShowOrSelectCert.SelCertByThumbPrintOrShowUI(CertThumbPrint, X509RevokeMode, ShowValidOnly, X509KeyUsage);

			byte[] encryptedBytes = Convert.FromBase64String(B64Data);
			if (selCertResp.IsSuccess)
			{
				// Decrypts with the selected certificate's private key; the padding flag must
				// match the one used to encrypt, and the plaintext is returned Base64-encoded so
				// binary output fits in the JSON reply.
				RSA? rsa = selCertResp.SelCertficate.GetRSAPrivateKey();
				if (rsa != null)
				{
					byte[] bytesDecrypted = rsa.Decrypt(encryptedBytes, UseOAEPPadding ? RSAEncryptionPadding.OaepSHA256 : RSAEncryptionPadding.Pkcs1);
					responseData.TxnOutcome = Convert.ToBase64String(bytesDecrypted);
					responseData.IsSuccess = true;
				}
				else
					responseData.TxnOutcome = "Selected Certificate don't have private key or is not accessible.";
			}
			else
			{
				responseData.TxnOutcome = selCertResp.TxnOutcome;
			}
		}
		catch (Exception e)
		{
			Tools.WriteLog($"DecryptB64Data() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	public static TxnResp GetHostDetails()
	{
		// Starts as success, since nothing here needs the user or a certificate.
		TxnResp responseData = new TxnResp { IsSuccess = true };
		try
		{
			HostDetails hostDetails = new HostDetails
			{
				OS = Tools.FriendlyOSName(),
				SDHostVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
				SDHostType = "Win.NET6",
				UpdateCheckedOn = LoadedUserSettings?.UpdateCheckedOn
			};
			// Pointer size gives the bitness of the running process: 8 bytes reports 64 Bit, 4
			// bytes reports 32 Bit, and any other size leaves OSPlatform unset.
			if (IntPtr.Size == 8)
				hostDetails.OSPlatform = "64 Bit";
			else if (IntPtr.Size == 4)
				hostDetails.OSPlatform = "32 Bit";
			responseData.TxnOutcome = JsonSerializer.Serialize(hostDetails);
		}
		catch (Exception e)
		{
			Tools.WriteLog($"GetHostDetails() Exception: {e}");
			responseData.TxnOutcome = e.Message;
		}
		return responseData;
	}

	/// <summary>
	/// Rewrites the whole settings file as indented JSON from the in-memory object. Callers invoke
	/// it right after each change to AllowedSites or LicensedSites, and file errors propagate to
	/// the caller's catch.
	/// </summary>
	public static void WriteUserSettings()
	{
		File.WriteAllText(UserSettingsFile, JsonSerializer.Serialize(LoadedUserSettings, new JsonSerializerOptions() { WriteIndented = true }));
	}
}
