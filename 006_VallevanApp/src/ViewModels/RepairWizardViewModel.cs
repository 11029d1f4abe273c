using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Browsers;
using Vallevan.Core.Trace;
using Vallevan.Windows.RemovalWizard;
using Microsoft.Win32;

namespace Vallevan.App.ViewModels;
