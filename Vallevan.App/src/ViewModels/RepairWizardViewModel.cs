using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Microsoft.Win32;

namespace Vallevan.App.ViewModels;
