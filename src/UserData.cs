/*
 * Holds the signed-in user's tokens and password for the whole process. Initialize must run first:
 * EmailAddress and UserIsBrironixEmployee read IdToken, which stays null until then. The ID token
 * is parsed once; its email and roles are read on each access.
 */
using Newtonsoft.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;

namespace Brironix.ERPAnalyser.GUI
{
static class UserData
{
public static string AccessToken { get; private set; }
public static CloudFactory.ClientAPI.CloudFactoryIdToken IdToken { get; private set; }
public static string EmailAddress => IdToken.EmailAddress;
public static SecureString Password { get; private set; }
public static bool UserIsBrironixEmployee => IdToken.Roles.Contains("BrironixEmployee");
public static void Initialize(CloudFactory.ClientAPI.CloudFactoryAuth tokens, SecureString password)
{
AccessToken = tokens.Access_Token;

IdToken = CloudFactory.ClientAPI.CloudFactoryIdToken.Parse(tokens.Id_Token);

Password = password;
    }
}
}
