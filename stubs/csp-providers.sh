#!/usr/bin/env bash
# Stand-in for the CryptoAPI provider list that every Windows machine holds in its registry: writes the
# Windows CSPs' names and provider types under
# HKLM\SOFTWARE\WOW6432Node\Microsoft\Cryptography\Defaults\Provider into Mono's emulated registry
# (/etc/mono/registry), where MSCertDownloader reads a provider's type.
set -e
csharp -e '
var providers = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Cryptography\Defaults\Provider");
foreach (var provider in new[] {
    "Microsoft Base Cryptographic Provider v1.0=1", "Microsoft Enhanced Cryptographic Provider v1.0=1",
    "Microsoft Strong Cryptographic Provider=1", "Microsoft Base Smart Card Crypto Provider=1",
    "Microsoft Enhanced RSA and AES Cryptographic Provider=24", "Microsoft RSA SChannel Cryptographic Provider=12",
    "Microsoft Base DSS Cryptographic Provider=3", "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider=13",
    "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider=13", "Microsoft DH SChannel Cryptographic Provider=18" })
    providers.CreateSubKey(provider.Split((char)61)[0]).SetValue("Type", int.Parse(provider.Split((char)61)[1]));
'
