using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using NordeTo;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

internal static class CertificateHelper
{

    static string ownerOgranitzaion = "ЗАО «АТОЛ»";
    static string issuerOgranitzaion = "(с) ЯНДЕКС.ОФД 2018 г.";
    static X509Name certificateOwner = new X509Name("C=RU,CN=" + ownerOgranitzaion);
    static AsymmetricKeyParameter serverPublicKey = null;
    static AsymmetricKeyParameter serverPrivateKey = null;
    static AsymmetricKeyParameter serverPublicKeyNoCA = null;
    static AsymmetricKeyParameter serverPrivateKeyNoCA = null;
    public static X509Certificate CreateRootCertificate(bool isMachine)
    {
        // The root key pair is created once per process and kept in static fields, so every later
        // root certificate carries the same key and can verify server certificates signed earlier
        // in the process.
        if (serverPublicKey == null)
        {
            RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 1024));
            AsymmetricCipherKeyPair serverKeyPair = kpg.GenerateKeyPair();
            serverPublicKey = serverKeyPair.Public;
            serverPrivateKey = serverKeyPair.Private;
        }

        X509V3CertificateGenerator v3CertGen = new X509V3CertificateGenerator();
        // Root and server certificates carry this same fixed serial number; they are told apart by
        // subject and issuer.
        Org.BouncyCastle.Math.BigInteger serialNumber = new Org.BouncyCastle.Math.BigInteger("141244781231312", 10);
        v3CertGen.SetSerialNumber(serialNumber);
        v3CertGen.SetSubjectDN(certificateOwner);
        v3CertGen.SetIssuerDN(certificateOwner);
        // Validity starts a month back so that a clock set slightly behind on the machine still
        // accepts the certificate.
        v3CertGen.SetNotAfter(DateTime.Now.AddYears(100));
        v3CertGen.SetNotBefore(DateTime.Now.AddMonths(-1));
        v3CertGen.SetSignatureAlgorithm("MD5WithRSA");
        v3CertGen.SetPublicKey(serverPublicKey);
        X509Certificate certactual = v3CertGen.Generate(serverPrivateKey);
        try
        {
            certactual.CheckValidity(DateTime.Now);
        }
        catch (Exception)
        {
        }
        try
        {
            certactual.Verify(serverPublicKey);
        }
        catch (Exception)
        {

        }
        if (isMachine)
        {
            ExportCertificateFile(certactual, "fscer.cer");
        }
        return certactual;

    }



    /// <summary>
    /// Precondition: CreateRootCertificate must already have run in this process, because this
    /// certificate is signed with the static root private key. Each call makes a fresh key pair and
    /// overwrites the stored server key fields, so ConvertToX509Certificate2 must be called for
    /// this certificate before any other call replaces them.
    /// </summary>
    public static X509Certificate CreateServerCertificate(string DomensName, bool isMachine)
    {


        RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
        kpg.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 1024));
        AsymmetricCipherKeyPair serverKeyPair = kpg.GenerateKeyPair();
        serverPublicKeyNoCA = serverKeyPair.Public;
        serverPrivateKeyNoCA = serverKeyPair.Private;

        X509V3CertificateGenerator v3CertGen = new X509V3CertificateGenerator();
        X509Certificate actual;

        X509Name owner = new X509Name("CN=" + DomensName + ", O=" + ownerOgranitzaion);
        // The DNS name goes into the subject alternative name as well as the CN.
        Asn1Encodable[] Lst = new Asn1Encodable[] { new GeneralName(GeneralName.DnsName, DomensName ?? string.Empty) };
        DerSequence names = new DerSequence(Lst);
        Org.BouncyCastle.Math.BigInteger serialNumber = new Org.BouncyCastle.Math.BigInteger("141244781231312", 10);
        v3CertGen.SetSerialNumber(serialNumber);
        v3CertGen.SetSubjectDN(owner);
        v3CertGen.SetIssuerDN(certificateOwner);
        v3CertGen.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, names);
       
        v3CertGen.SetNotAfter(DateTime.Now.AddYears(100));
        v3CertGen.SetNotBefore(DateTime.Now.AddMonths(-1));
        v3CertGen.SetSignatureAlgorithm("MD5WithRSA");
        v3CertGen.SetPublicKey(serverPublicKeyNoCA);
        v3CertGen.AddExtension(
             X509Extensions.SubjectKeyIdentifier, false,
             new SubjectKeyIdentifierStructure(serverPublicKeyNoCA)
         );
        // Links this certificate to the root key so the chain can be built from the installed
        // root.
        v3CertGen.AddExtension(
             X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(serverPublicKey));
        actual = v3CertGen.Generate(serverPrivateKey);
        try
        {
            actual.CheckValidity(DateTime.Now);
        }
        catch (Exception)
        {
        }
        try
        {
            actual.Verify(serverPublicKey);
        }
        catch (Exception)
        {

        }
        if (isMachine)
        {
            // Dots become underscores in the file name, e.g. "localhost.lan" gives
            // "certificate_localhost_lan.cer".
            ExportCertificateFile(actual, "certificate_" + DomensName.Replace('.', '_') + ".cer");
        }
        return actual;


    }



    /// <summary>
    /// Packs the certificate with the stored server private key into a passwordless PFX in the
    /// settings folder, then loads it back. The certificate passed in must match
    /// serverPrivateKeyNoCA, or the PFX pairs the wrong key.
    /// </summary>
    private static X509Certificate2 ConvertToX509Certificate2(X509Certificate certificate, bool isMachine)
    {
        Pkcs12Store store = new Pkcs12StoreBuilder().Build();


        X509CertificateEntry[] chain = new X509CertificateEntry[1];
        IDictionary attrs = new Hashtable();
        attrs[PkcsObjectIdentifiers.Pkcs9AtFriendlyName.Id] =
            new DerBmpString("Test Certificate");
        chain[0] = new X509CertificateEntry(certificate, attrs);

        IDictionary attrs2 = new Hashtable();
        attrs2[PkcsObjectIdentifiers.Pkcs9AtFriendlyName.Id] = new DerBmpString("Private key");
        // The local key ID attribute ties the key entry to its certificate inside the PFX.
        attrs2[PkcsObjectIdentifiers.Pkcs9AtLocalKeyID.Id]
            = new SubjectKeyIdentifierStructure(serverPublicKeyNoCA);



        store.SetKeyEntry("", new AsymmetricKeyEntry(serverPrivateKeyNoCA, attrs2), chain);
        string strfileCertificate = Path.Combine(Global.GerPahtSettings(), "SertificateNoCA.pfx");
        char[] passwd = string.Empty.ToCharArray();
        FileStream p12file = File.Create(strfileCertificate);
        store.Save(p12file, passwd, new SecureRandom());
        p12file.Close();
        // MachineKeySet with PersistKeySet keeps the private key in a machine key container, so
        // the copy added to a store still has a usable key after this object is disposed.
        X509Certificate2 cert = new X509Certificate2(strfileCertificate, string.Empty, X509KeyStorageFlags.MachineKeySet
            | X509KeyStorageFlags.Exportable
            | X509KeyStorageFlags.PersistKeySet);
        return cert;



    }

    /// <summary>
    /// Writes the DER encoding of the certificate into the settings folder, replacing any file of
    /// the same name.
    /// </summary>
    public static void ExportCertificateFile(X509Certificate cert, string fname)
    {
        string fileCert = Path.Combine(Global.GerPahtSettings(), fname);

        byte[] ret = DotNetUtilities.ToX509Certificate(cert).Export(X509ContentType.Cert);
        FileStream fsc = new FileStream(fileCert, FileMode.Create);
        fsc.Write(ret, 0, ret.Length);
        fsc.Flush();
        fsc.Close();
    }

    public static X509Certificate2 LoadPfxCertificate(string fname)
    {
        return new X509Certificate2(fname, string.Empty, X509KeyStorageFlags.MachineKeySet
               | X509KeyStorageFlags.Exportable
                | X509KeyStorageFlags.PersistKeySet);

    }

    /// <summary>
    /// Without admin rights this launches the executable again through ExecuteWinCommand, then
    /// continues in the current process. Only an elevated process removes the machine entries and
    /// installs the new ones.
    /// </summary>
    public static string EnsureCertificateInstalled(string sNewPath)
    {
        bool settingsLoadedHere = false;
        // settingsLoadedHere is true only when this call had to create the UnitManager and load settings itself.
        if (Global.UnitManager == null)
        {
            Global.UnitManager = new UnitManager();
            Global.LoadSettings(false);
            settingsLoadedHere = true;
        }
        if (!Global.IsAdmin())
        {
            string fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            Global.ExecuteWinCommand("C:" + sNewPath, false, fileName, false);
        }
        // Current-user entries are cleared here when settings were already loaded, even when the
        // process is not elevated.
        if (!settingsLoadedHere)
        {
            RemoveOldCertificates(false);
        }
        if (Global.IsAdmin())
        {
            // Old entries go first so the new root and server certificates are not mixed with
            // earlier ones that have the same issuer.
            RemoveOldCertificates(true);
            RemoveOldCertificates(false);
            Global.WriteLine("Регистрация в системе сертификата CA на локальном компьютере..", 0);

            var newCert = CertificateHelper.CreateRootCertificate(true);
            InstallCertificate(new X509Certificate2(DotNetUtilities.ToX509Certificate(newCert)), true, true);

            Global.WriteLine("Регистрация в системе сертификата CA для пользователей..", 0);
            InstallCertificate(
                   ConvertToX509Certificate2(CertificateHelper.CreateServerCertificate(sNewPath, false), false)
                , false, true);
        }
        return sNewPath + ".cer";
    }
    public static StoreLocation GetMachineStoreLocation()
    {
        return StoreLocation.LocalMachine;
    }

    /// <summary>
    /// SubName must have the form "subject, issuer". Without a comma, IndexOf returns -1 and
    /// Substring throws. An empty string skips that filter. The store is opened read-only here and
    /// is left open.
    /// </summary>
    public static X509Certificate2 FindCertificate(X509Store storeMy, string SubName, string SubDistName)
    {
        storeMy.Open(OpenFlags.ReadOnly);
        var findResult = storeMy.Certificates;
        if (SubName != string.Empty)
        {
            findResult = findResult.Find(X509FindType.FindBySubjectName, SubName.Substring(0, SubName.IndexOf(',')).Trim(), false);
            findResult = findResult.Find(X509FindType.FindByIssuerName, SubName.Substring(SubName.IndexOf(',') + 1).Trim(), false);
        }
        if (SubDistName != string.Empty)
        {
            findResult = findResult.Find(X509FindType.FindBySubjectDistinguishedName, SubDistName, false);
        }
        if (findResult.Count > 0)
        {
            return findResult[0];
        }
        return null;
    }
    /// <summary>
    /// Tries the saved PFX first. If that fails, it rebuilds the PFX from the machine My store when
    /// elevated, then reads the PFX again. Returns null on every failure path after logging.
    /// </summary>
    public static X509Certificate2 GetServerCertificate()
    {
        bool settingsLoadedHere = false;
        if (Global.UnitManager == null)
        {
            Global.UnitManager = new UnitManager();
            Global.LoadSettings(false);
            settingsLoadedHere = true;
        }

        X509Store storeMy = new X509Store(StoreName.My, CertificateHelper.GetMachineStoreLocation());
        X509Store storeRoot = new X509Store(StoreName.Root, CertificateHelper.GetMachineStoreLocation());


        string strRoot = Global.Settings.ServerSertificate;

       
        // ServerSertificate is read as "subject, issuer"; a value without a comma throws here.
        var nameRoot = strRoot.Substring(0, strRoot.IndexOf(',')).Trim();
        var dNameRoot = strRoot.Substring(strRoot.IndexOf(',') + 1).Trim();
        string sPathSert = Path.Combine(Global.GerPahtSettings(), "SertificateNoCA.pfx");
        X509Certificate2 cert = null;
        // A PFX is reused only when settings were already loaded and the file's subject and issuer
        // simple names match the configured ones.
        if (!settingsLoadedHere && File.Exists(sPathSert))
        {
            try
            {
                cert = new X509Certificate2(sPathSert, string.Empty, X509KeyStorageFlags.MachineKeySet
                    | X509KeyStorageFlags.Exportable
                    | X509KeyStorageFlags.PersistKeySet);
                // GetNameInfo with true reads the issuer name, with false the subject name.
                if (cert != null && cert.GetNameInfo(X509NameType.SimpleName, false) == nameRoot && cert.GetNameInfo(X509NameType.SimpleName, true) == dNameRoot)
                {
                    // Создаем цепочку
                    X509Chain _chain = new X509Chain();
                    // The local root publishes no revocation list, so checking revocation would
                    // make the chain fail to build.
                    _chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                    // Запускаем проверку сертификата
                    if (_chain.Build(cert))
                    {
                        return cert;
                    }
                }
            }
            catch (Exception)
            { }

        }
        if (!Global.IsAdmin())
        {
            string fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            Global.ExecuteWinCommand(@"""C:" + strRoot + "_/", false, fileName, false);
        }
        if (Global.IsAdmin())
        {
            cert = FindCertificate(storeMy, strRoot, string.Empty);
            if (cert == null)
            {
                Global.Logers.AddError("Сертификат " + Global.Settings.ServerSertificate, "Не найден Возможно сервер не запущен или сертификат не зарегистрирован в системе.", Global.UnitManager.DBConfig.PlaceName, Global.UnitManager.DBConfig.PlaceName);
                return null;
            }

            Org.BouncyCastle.X509.X509Certificate bcCert=null;
            try
            {
                bcCert = DotNetUtilities.FromX509Certificate(cert);
            }
            catch (Exception exi)
            {
                Global.Logers.AddError("Сертификат " + Global.Settings.ServerSertificate, "Ошибка преобразование сертификата.\n" + exi.Message, Global.UnitManager.DBConfig.PlaceName, Global.UnitManager.DBConfig.PlaceName);
                return null;
            }
            AsymmetricCipherKeyPair bcKeyPair = null;
            try
            {
                // This needs the store key to be exportable; the key pair then replaces the static
                // server key fields so ConvertToX509Certificate2 writes this key into the PFX.
                bcKeyPair = DotNetUtilities.GetKeyPair(cert.PrivateKey);
            }
            catch (Exception exi)
            {
                Global.Logers.AddError("Сертификат " + Global.Settings.ServerSertificate, "Доступа к закрытому ключу сертификата.\n" + exi.Message, Global.UnitManager.DBConfig.PlaceName, Global.UnitManager.DBConfig.PlaceName);
                return null;
            }
            serverPrivateKeyNoCA = bcKeyPair.Private;
            serverPublicKeyNoCA = bcKeyPair.Public;

            try
            {
                // The PFX file is the result that matters here; the returned object is not used
                // and the file is read again below.
                ConvertToX509Certificate2(bcCert, false);
            }
            catch (Exception exi)
            {
                Global.Logers.AddError("Сертификат " + Global.Settings.ServerSertificate, "Ошибка сохранения сертификата.\n" + exi.Message, Global.UnitManager.DBConfig.PlaceName, Global.UnitManager.DBConfig.PlaceName);
                return null;
            }

        }

        // Reached when the first PFX check failed. If the process is not elevated, this only
        // succeeds when another process has written a matching PFX.
        if (!settingsLoadedHere && File.Exists(sPathSert))
        {
            try
            {
                cert = new X509Certificate2(sPathSert, string.Empty, X509KeyStorageFlags.MachineKeySet
                    | X509KeyStorageFlags.Exportable
                    | X509KeyStorageFlags.PersistKeySet);
                if (cert != null && cert.GetNameInfo(X509NameType.SimpleName, false) == nameRoot && cert.GetNameInfo(X509NameType.SimpleName, true) == dNameRoot)
                {

                    return cert;
                }
            }
            catch (Exception exi)
            {
                Global.Logers.AddError("Сертификат " + Global.Settings.ServerSertificate, "Ошибка сохранения сертификата.\n" + exi.Message, Global.UnitManager.DBConfig.PlaceName, Global.UnitManager.DBConfig.PlaceName);
                return null;
            }
        }
        return null;

    }
    /// <summary>
    /// Removes from Root and My every certificate whose issuer O field equals either of the two
    /// organization strings.
    /// </summary>
    public static void RemoveOldCertificates(bool isMachine)
    {
        StoreLocation m = StoreLocation.CurrentUser;
        if (isMachine)
            m = StoreLocation.LocalMachine;


        // Pass 0 clears the Root store and pass 1 clears the My store.
        for (int i = 0; i < 2; i++)
        {

            var storeMy = new X509Store(i == 0 ? StoreName.Root : StoreName.My, m);
            storeMy.Open(OpenFlags.ReadWrite);
            // The collection is a snapshot, so removing from the store does not shift the indexes
            // of this loop.
            X509Certificate2Collection Lstert = storeMy.Certificates;
            for (int c = 0; c < Lstert.Count; c++)
            {
                string s = Global.GetNameCert(Lstert[c].Issuer, "O");
                if (s == ownerOgranitzaion || s == issuerOgranitzaion)
                {


                    try
                    {
                        storeMy.Remove(Lstert[c]);
                    }
                    catch
                    { }
                }
            }

            storeMy.Close();
        }
    }
    /// <summary>
    /// isNewRoot picks the Root store and isMachine picks LocalMachine; otherwise the entry goes to
    /// the current user's My store.
    /// </summary>
    public static void InstallCertificate(X509Certificate2 c, bool isNewRoot, bool isMachine)
    {
        StoreLocation m = StoreLocation.CurrentUser;
        if (isMachine)
            m = StoreLocation.LocalMachine;
        var local = new X509Store(isNewRoot ? StoreName.Root : StoreName.My, m);
        local.Open(OpenFlags.ReadWrite);
        local.Add(c);
        local.Close();
    }
}
