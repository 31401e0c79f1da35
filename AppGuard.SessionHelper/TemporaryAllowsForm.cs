/*
 * Builds a modal-style read-only dialog listing allow-list entries with each entry's key, local
 * expiry time and time remaining. All values are computed once in the constructor against the
 * current clock and are not refreshed while the form stays open.
 */
using AppGuard.Core.AllowList;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AppGuard.SessionHelper;

public sealed class TemporaryAllowsForm : Form
{
    public TemporaryAllowsForm(IReadOnlyList<AllowListEntry> entries)
    {
        Text = "AppGuard — Temporary Allows";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 320);

        var label = new Label
        {
            AutoSize = false,
            Size = new Size(516, 40),
            Location = new Point(12, 12),
            Text = entries.Count == 0
                ? "No applications are currently on the temporary allow-list."
                : "These applications were approved and can run until the expiry time shown."
        };

        var grid = new DataGridView
        {
            Location = new Point(12, 58),
            Size = new Size(516, 220),
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false
        };

        // Default FillWeight is 100, so with 80 and 60 on the other columns this one gets 100/240
        // of the width.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Entry",
            HeaderText = "Application"
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Expires",
            HeaderText = "Expires",
            FillWeight = 80
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Remaining",
            HeaderText = "Time left",
            FillWeight = 60
        });

        foreach (var entry in entries)
        {
            var expiresLocal = entry.ExpiresAtUtc.ToLocalTime();
            // Measured against UtcNow once; a negative or zero span is shown as "Expired".
            var remaining = entry.ExpiresAtUtc - DateTimeOffset.UtcNow;
            var remainingText = remaining <= TimeSpan.Zero
                ? "Expired"
                : FormatRemaining(remaining);

            // "g" formats a short date and time in the current culture.
            grid.Rows.Add(entry.Key, expiresLocal.ToString("g"), remainingText);
        }

        var closeButton = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.OK,
            Location = new Point(453, 286),
            Size = new Size(75, 27)
        };

        // Enter triggers Close, and its DialogResult of OK closes the form when it is shown with
        // ShowDialog.
        AcceptButton = closeButton;
        Controls.AddRange([label, grid, closeButton]);
    }

    private static string FormatRemaining(TimeSpan remaining)
    {
        // Examples: 2h30m gives "2h 30m"; 90 seconds has TotalMinutes 1.5 and gives "1m".
        if (remaining.TotalHours >= 1)
        {
            return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
        }

        if (remaining.TotalMinutes >= 1)
        {
            return $"{(int)remaining.TotalMinutes}m";
        }

        // Under a minute shows seconds, floored at 1, so 0.4 seconds shows "1s" rather than "0s".
        return $"{Math.Max(1, (int)remaining.TotalSeconds)}s";
    }
}
