/*
 * Renders the license text as formatted inlines: when the data context becomes a WelcomeViewModel,
 * its LicenseText is split into lines, each classified as heading, numbered section or body, and
 * appended to LicenseTextBlock as bold or regular runs plus line breaks. A separate handler flips
 * the view model's ShowLicenseText flag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Velriro.PatchManager.Client.ViewModels;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velriro.PatchManager.Client.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        
        // The text is rebuilt each time a new view model is assigned.
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is WelcomeViewModel viewModel)
        {
            PopulateLicenseText(viewModel.LicenseText);
        }
    }

    private void PopulateLicenseText(string licenseText)
    {
        // Clearing first stops a later DataContext change from appending a second copy.
        LicenseTextBlock.Inlines?.Clear();
        
        // With StringSplitOptions.None, empty entries are kept, so a "\r\n" pair yields an extra
        // empty entry and thus an extra line break below.
        var lines = licenseText.Split(new[] { '\n', '\r' }, StringSplitOptions.None);
        
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            
            if (i == 0 && line.Contains("END-USER LICENSE AGREEMENT"))
            {
                AddBoldText(line);
                AddLineBreak();
            }
            else if (line.Trim().StartsWith("IMPORTANT"))
            {
                AddBoldText(line);
                AddLineBreak();
            }
            else if (line.Trim().Length > 0 && IsAllCaps(line.Trim()) && !Regex.IsMatch(line, @"^\d+\."))
            {
                // Lines starting with "1." are excluded by the condition above, so numbered
                // sections reach the split below instead.
                AddBoldText(line);  
                AddLineBreak();
            }
            else
            {
                // Handle numbered sections like "1. SOFTWARE LICENSE."
                var sectionMatch = Regex.Match(line, @"^(\d+\.\s+)([A-Z\s/,]+)(\.?\s+.*)$");
                // For "1. SOFTWARE LICENSE. You may", the groups are "1. ", "SOFTWARE LICENSE" and
                // ". You may", so only the title is bold.
                if (sectionMatch.Success)
                {
                    AddRegularText(sectionMatch.Groups[1].Value);
                    AddBoldText(sectionMatch.Groups[2].Value);
                    AddRegularText(sectionMatch.Groups[3].Value);
                    AddLineBreak();
                }
                else
                {
                    // Empty entries add only a break, producing blank lines.
                    if (!string.IsNullOrEmpty(line))
                    {
                        AddRegularText(line);
                    }
                    AddLineBreak();
                }
            }
        }
    }
    
    private bool IsAllCaps(string text)
    {
        // Only letters count, so "WARRANTY (v2)" has 8 of 9 uppercase (0.89 > 0.8) and is a
        // heading.
        var letters = text.Where(char.IsLetter).ToList();
        // Letterless lines such as "----" are not headings.
        if (letters.Count == 0) return false;
        var uppercase = letters.Count(char.IsUpper);
        return (double)uppercase / letters.Count > 0.8;
    }
    
    private void AddBoldText(string text)
    {
        var run = new Avalonia.Controls.Documents.Run(text)
        {
            FontWeight = FontWeight.Bold
        };
        LicenseTextBlock.Inlines?.Add(run);
    }
    
    private void AddRegularText(string text)
    {
        var run = new Avalonia.Controls.Documents.Run(text);
        LicenseTextBlock.Inlines?.Add(run);
    }
    
    private void AddLineBreak()
    {
        LicenseTextBlock.Inlines?.Add(new Avalonia.Controls.Documents.LineBreak());
    }

    private void OnToggleLicense(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WelcomeViewModel viewModel)
        {
            // Only the flag changes here; the inlines are left as built.
            viewModel.ShowLicenseText = !viewModel.ShowLicenseText;
        }
    }
}
