using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Channels;

namespace NasDesk;

public sealed record GroupAccount(string Name, bool IsMember);
