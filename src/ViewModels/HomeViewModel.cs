/*
 * Supplies the home screen with two fixed navigation tiles, each pairing a title, subtitle and
 * icon with the page type to open, plus a greeting drawn from the current auth session.
 * WelcomeText stays empty until Refresh is called, so the caller must invoke it whenever the
 * screen is shown.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;
using RalbeTec.Helpers;
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Views;

namespace RalbeTec.ViewModels;

public sealed class HomeViewModel : ObservableObject
{
    private readonly AppServices _services;
    private string _welcomeText = string.Empty;

    public HomeViewModel(AppServices services)
    {
        _services = services;
        Modules =
        [
            new("Marks Entry", "Enter and submit exam or AOI marks", Symbol.Edit, typeof(MarksEntryPage)),
            new("Marks Bank", "Review online and offline marks", Symbol.Library, typeof(MarksBankPage))
        ];
    }

    public IReadOnlyList<HomeModule> Modules { get; }

    public string WelcomeText
    {
        get => _welcomeText;
        set => SetProperty(ref _welcomeText, value);
    }

    public void Refresh()
    {
        var session = _services.Auth.CurrentSession;
        // With no session the greeting is plain "Welcome"; otherwise the teacher's name is
        // appended after a comma.
        WelcomeText = session is null ? "Welcome" : $"Welcome, {session.TeacherName}";
    }

    public sealed record HomeModule(string Title, string Subtitle, Symbol Icon, System.Type TargetPage);
}
