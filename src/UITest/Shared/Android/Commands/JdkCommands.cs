using Xamarin.UITest.Shared.Dependencies;
using Xamarin.UITest.Shared.Execution;
using Xamarin.UITest.Shared.Processes;

namespace Xamarin.UITest.Shared.Android.Commands
{
    /// <summary>
    /// Creates a keystore with one RSA key under the alias, as keytool makes debug keys.
    /// </summary>
    public class CommandGenerateDevKeyStore : IExecutorCommand<IProcessRunner, IJdkTools>
    {
        readonly string _path, _alias, _storePass, _keyPass;

        public CommandGenerateDevKeyStore(string path, string alias, string storePass, string keyPass)
        {
            _path = path;
            _alias = alias;
            _storePass = storePass;
            _keyPass = keyPass;
        }

        public ProcessResult Execute(IProcessRunner runner, IJdkTools jdk)
        {
            return runner.Run(jdk.GetKeytoolPath(), "-genkeypair", "-keystore", _path, "-storetype", "JKS",
                "-storepass", _storePass, "-keypass", _keyPass, "-alias", _alias, "-keyalg", "RSA", "-keysize", "2048",
                "-validity", "10000", "-dname", "CN=Android Debug,O=Android,C=US");
        }
    }

    /// <summary>
    /// Signs an apk in place with a key from a keystore.
    /// </summary>
    public class CommandSignApk : IExecutorCommand<IProcessRunner, IJdkTools>
    {
        readonly string _apkPath, _keyStorePath, _alias, _storePass, _keyPass;

        public CommandSignApk(string apkPath, string keyStorePath, string alias, string storePass, string keyPass)
        {
            _apkPath = apkPath;
            _keyStorePath = keyStorePath;
            _alias = alias;
            _storePass = storePass;
            _keyPass = keyPass;
        }

        public ProcessResult Execute(IProcessRunner runner, IJdkTools jdk)
        {
            return runner.Run(jdk.GetJarsignerPath(), "-keystore", _keyStorePath, "-storepass", _storePass,
                "-keypass", _keyPass, "-sigalg", "SHA256withRSA", "-digestalg", "SHA-256", _apkPath, _alias);
        }
    }

    /// <summary>
    /// Prints certificates with keytool, such as "-printcert -jarfile app.apk"; the output holds
    /// their SHA256 fingerprints.
    /// </summary>
    public class CommandPrintCertificate : IExecutorCommand<IProcessRunner, IJdkTools>
    {
        readonly string[] _arguments;

        public CommandPrintCertificate(params string[] arguments)
        {
            _arguments = arguments;
        }

        public ProcessResult Execute(IProcessRunner runner, IJdkTools jdk)
        {
            return runner.Run(jdk.GetKeytoolPath(), _arguments);
        }
    }
}
