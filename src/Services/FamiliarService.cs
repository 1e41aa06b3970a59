using System;
using System.Text.RegularExpressions;
using ProjectM.Network;
using UnityEngine;
using Time = UnityEngine.Time;

namespace DragUI.Services;

/// <summary>
/// Binds, calls and dismisses familiars by sending the same chat commands the
/// player would type (`.fam sb <name>`, `.fam t`), and tracks the bound
/// familiar from the server's replies.
/// </summary>
internal static class FamiliarService
{
	public enum BindState
	{
		/// No reply has told us the bind state yet.
		Unknown,

		None,

		Bound,
	}

	public static BindState State { get; private set; } = BindState.Unknown;

	/// Name of the bound familiar, or null when there isn't one.
	public static string BoundName { get; private set; }

	/// Whether the bound familiar was last reported as dismissed.
	public static bool Dismissed { get; private set; }

	public static string LastStatus { get; private set; } = string.Empty;

	/// Minimum gap between a bind command and the previous command.
	private const double BindCooldownSeconds = 1.5;

	/// Minimum gap between a `.fam t` toggle and the previous command.
	private const double ToggleCooldownSeconds = 0.5;

	/// How long a queued bind waits for the "Familiar enabled!" reply.
	private const double PendingBindSeconds = 5d;

	private const int MaxNameLength = 48;

	private static string _lastBindRequest;

	/// Name the last `.fam t` from /summon was sent for.
	private static string _lastToggleFor;

	/// A bind queued until the dismissed familiar has been called back.
	private static string _pendingBind;

	private static double _pendingUntil;

	private static double _lastSentAt = double.NegativeInfinity;

	public static string CleanName(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return string.Empty;
		}

		// Quotes are stripped because the name is sent inside `.fam sb "<name>"`; runs of
		// whitespace collapse to one space. Example: `  Big   "Wolf" ` becomes `Big Wolf`.
		string cleaned = Regex.Replace(name.Replace("\"", string.Empty), @"\s+", " ").Trim();
		// Names over 48 characters are cut to the first 48 and trailing spaces trimmed again, so
		// the result never ends in a space.
		return cleaned.Length <= MaxNameLength
			? cleaned
			: cleaned.Substring(0, MaxNameLength).TrimEnd();
	}

	public static bool IsBound(string name)
	{
		// Matching is a case-insensitive substring test, so "wolf" counts as bound when BoundName
		// is "Dire Wolf".
		return State == BindState.Bound
			&& BoundName != null
			&& !string.IsNullOrEmpty(name)
			&& BoundName.Contains(name, StringComparison.OrdinalIgnoreCase);
	}

	/// /summon: binds the named familiar, unless it's already the bound one;
	/// then it's toggled between dismissed and active with `.fam t`.
	/// `remember` records sent requests in the saved list.
	public static bool Summon(string name, bool remember)
	{
		name = CleanName(name);
		if (name.Length == 0)
		{
			return false;
		}

		bool sent;
		if (IsBound(name))
		{
			// The status wording follows Dismissed as last reported; the server decides what `.fam
			// t` actually does.
			sent = Send(".fam t", Dismissed ? $"Calling {BoundName}..." : $"Dismissing {BoundName}...", ToggleCooldownSeconds);
			if (sent)
			{
				// Recorded so that a "Couldn't find active familiar" reply can fall back to
				// binding this name.
				_lastToggleFor = name;
			}
		}
		else if (State == BindState.Bound && Dismissed)
		{
			// A dismissed familiar is called back first; the bind follows on "Familiar enabled!".
			sent = Send(".fam t", $"Calling back your familiar to swap to {name}...", BindCooldownSeconds);
			if (sent)
			{
				// The bind itself waits for the "Familiar enabled!" reply and expires after
				// PendingBindSeconds.
				SetPending(name);
			}
		}
		else
		{
			sent = SendBind(name);
		}

		// Names are only remembered when a command actually went out, not when it was throttled or
		// failed.
		if (sent && remember)
		{
			FamiliarStore.Remember(name);
		}

		return sent;
	}

	/// Toggles the bound familiar between active and dismissed.
	public static bool ToggleActive()
	{
		// Clears _lastToggleFor on success so a later "no active familiar" reply does not bind a
		// name from an earlier /summon.
		if (!Send(".fam t", "Calling / dismissing familiar...", ToggleCooldownSeconds))
		{
			return false;
		}

		_lastToggleFor = null;
		return true;
	}

	private static bool SendBind(string name, bool ignoreCooldown = false)
	{
		// ignoreCooldown passes a zero gap, which always passes the check in Send because
		// _lastSentAt is never in the future.
		if (!Send($".fam sb \"{name}\"", $"Binding {name}...", ignoreCooldown ? 0 : BindCooldownSeconds))
		{
			return false;
		}

		_lastBindRequest = name;
		return true;
	}

	private static void SetPending(string name)
	{
		_pendingBind = name;
		// Deadline on the realtime clock, so it keeps running while game time is paused or scaled.
		_pendingUntil = Time.realtimeSinceStartupAsDouble + PendingBindSeconds;
	}

	private static bool Send(string command, string status, double cooldown)
	{
		double now = Time.realtimeSinceStartupAsDouble;
		// One shared timestamp for all commands: a toggle 1.0 s after any command passes (0.5 s
		// gap) but a bind does not (1.5 s gap).
		if (now - _lastSentAt < cooldown)
		{
			LastStatus = "Too fast - wait a moment.";
			return false;
		}

		if (!ChatCommandSender.TrySend(command))
		{
			LastStatus = "Couldn't send (not in game?).";
			return false;
		}

		// Only successful sends reset the timer, so rejected or failed attempts don't extend the
		// wait.
		_lastSentAt = now;
		LastStatus = status;
		return true;
	}

	public static void OnServerMessage(ServerChatMessageType type, string message)
	{
		if (type != ServerChatMessageType.System || string.IsNullOrEmpty(message))
		{
			return;
		}

		// Tags are removed before the exact string and regex comparisons below, which would
		// otherwise never match coloured replies.
		string text = RichText.Replace(message, string.Empty).Trim();

		Match match;

		// The bound and unbound checks run before the fixed replies so any "<name> bound!" line
		// wins first.
		if ((match = BoundReply.Match(text)).Success)
		{
			SetState(BindState.Bound, match.Groups["name"].Value.Trim());
			LastStatus = $"{BoundName} bound.";
			// A confirmed bind settles both the outstanding request and any queued bind.
			_lastBindRequest = null;
			_pendingBind = null;
			return;
		}

		if ((match = UnboundReply.Match(text)).Success)
		{
			SetState(BindState.None, null);
			LastStatus = $"{match.Groups["name"].Value.Trim()} unbound.";
			return;
		}

		if (text == "Familiar enabled!")
		{
			// The familiar is active again, so a queued bind can go ahead.
			_lastToggleFor = null;
			// Keeps the current name but clears Dismissed; State becomes Bound even if it was
			// Unknown.
			SetState(BindState.Bound, BoundName);
			string wanted = _pendingBind;
			_pendingBind = null;
			// The queued bind is dropped if it expired or the wanted familiar is already the bound
			// one.
			if (wanted != null && Time.realtimeSinceStartupAsDouble < _pendingUntil && !IsBound(wanted))
			{
				SendBind(wanted, ignoreCooldown: true);
			}
		}
		else if (text == "Familiar disabled!")
		{
			_lastToggleFor = null;
			SetState(BindState.Bound, BoundName, dismissed: true);
		}
		else if (text.StartsWith("Can't unbind familiar right now! (dismissed)", StringComparison.Ordinal))
		{
			// The bind was refused because the familiar is dismissed: call it
			// back and queue the bind for when it's active.
			SetState(BindState.Bound, BoundName, dismissed: true);
			// Consumed here so a repeated refusal can't trigger a second call-back for the same
			// request.
			string wanted = _lastBindRequest;
			_lastBindRequest = null;
			// Zero cooldown because this answers a command just sent; the normal gap would reject
			// it.
			if (wanted != null && Send(".fam t", $"Calling back your familiar to swap to {wanted}...", 0))
			{
				SetPending(wanted);
			}
		}
		else if (text.StartsWith("Couldn't find active familiar", StringComparison.Ordinal) ||
			text.StartsWith("Active familiar doesn't exist", StringComparison.Ordinal))
		{
			// Nothing is bound, so the familiar the toggle was meant for gets bound instead.
			SetState(BindState.None, null);
			string wanted = _lastToggleFor;
			_lastToggleFor = null;
			if (wanted != null)
			{
				// Sent immediately despite the cooldown, since this reply follows the toggle just
				// sent.
				SendBind(wanted, ignoreCooldown: true);
			}
		}
		else if (text.StartsWith("Couldn't find any matches", StringComparison.Ordinal))
		{
			// Reads the request before clearing it; if none is outstanding the quoted name is
			// empty.
			LastStatus = $"No familiar matches \"{_lastBindRequest}\".";
			_lastBindRequest = null;
		}
		else if (text.StartsWith("Multiple matches found", StringComparison.Ordinal))
		{
			LastStatus = $"\"{_lastBindRequest}\" matches familiars in more than one box - use a longer name.";
			_lastBindRequest = null;
		}
		else if (text.StartsWith("You can't bind in combat", StringComparison.Ordinal))
		{
			LastStatus = "Can't bind in combat.";
			_lastBindRequest = null;
		}
	}

	private static void SetState(BindState state, string boundName, bool dismissed = false)
	{
		// Compared before assigning so the diagnostic line is logged only on a real change.
		bool changed = state != State || boundName != BoundName || dismissed != Dismissed;
		State = state;
		BoundName = boundName;
		Dismissed = dismissed;
		if (changed)
		{
			Core.Diag($"Familiar state: {state} {boundName ?? "(unknown)"}{(dismissed ? " dismissed" : "")}");
		}
	}
	private static readonly Regex RichText = new(@"<[^>]*>", RegexOptions.Compiled);

	/// "<name> bound!", with an optional "*" after the name; rich text tags
	/// are stripped before matching.
	private static readonly Regex BoundReply = new(@"^(?<name>.+?)\*? bound!$", RegexOptions.Compiled);

	private static readonly Regex UnboundReply = new(@"^(?<name>.+?)\*? unbound!$", RegexOptions.Compiled);

	public static void OnWorldTeardown()
	{
		// Pending deadline and send timestamp are left as they are; with _pendingBind null the
		// deadline is never read.
		State = BindState.Unknown;
		BoundName = null;
		Dismissed = false;
		_lastBindRequest = null;
		_lastToggleFor = null;
		_pendingBind = null;
	}
}
