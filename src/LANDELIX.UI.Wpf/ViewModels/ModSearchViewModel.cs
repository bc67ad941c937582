/*
 * Drives a modal where an operator searches mods for one server and adds them through
 * IOperatorService. Search replaces Results with the service's matches, and Add sends a result's
 * Slug. Both commands share the Busy flag, so a second call is ignored while one is running. Each
 * reports progress, outcome or the exception message through StatusText.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LANDELIX.Core.Models;
using LANDELIX.Core.Services;

namespace LANDELIX.UI.Wpf.ViewModels;

/// <summary>
/// 운영자가 한 서버에 모드를 검색·추가하는 모달 뷰모델입니다.
/// 백엔드가 거부한 사유는 StatusText로 그대로 노출합니다.
/// </summary>
public partial class ModSearchViewModel : ObservableObject
{
	private readonly IOperatorService _op;

	public ModSearchViewModel(IOperatorService op, string serverId, string displayName)
	{
		_op = op;
		ServerId = serverId;
		ServerDisplayName = displayName;
	}

	public string ServerId { get; }
	public string ServerDisplayName { get; }
	public string Title => "모드 추가 — " + ServerDisplayName;
	public ObservableCollection<ModSearchResult> Results { get; } = new();
	/// <summary>
	/// Set after the first successful add and never reset here, so it reports whether any add
	/// succeeded during this modal's lifetime.
	/// </summary>
	public bool AnyAdded { get; private set; }

	[ObservableProperty] private string _query = "";
	[ObservableProperty] private bool _busy;
	[ObservableProperty] private string _statusText = "검색어를 입력하고 Enter를 누르세요.";

	[RelayCommand]
	private async Task Search()
	{
		string q = Query.Trim();
		// A blank or whitespace-only query, or a call already in progress, returns without
		// touching StatusText.
		if (q.Length == 0 || Busy) return;
		Busy = true;
		StatusText = "검색 중…";
		try
		{
			var results = await _op.SearchModsAsync(ServerId, q);
			// Cleared only after the search returns, so a failed search leaves the previous
			// results on screen.
			Results.Clear();
			foreach (var r in results) Results.Add(r);
			StatusText = Results.Count == 0
				? "검색 결과가 없습니다. (이 서버 버전에 맞는 모드만 표시됩니다)"
				: $"{Results.Count}개 결과 — 추가할 모드의 [추가] 버튼을 누르세요.";
		}
		catch (Exception ex) { StatusText = "검색 실패: " + ex.Message; }
		finally { Busy = false; }
	}

	[RelayCommand]
	private async Task Add(ModSearchResult? mod)
	{
		// A null item or a call already in progress is ignored.
		if (mod == null || Busy) return;
		Busy = true;
		StatusText = "추가 중: " + mod.Title + "…";
		try
		{
			await _op.AddModAsync(ServerId, mod.Slug);
			AnyAdded = true; // 변경을 유저 런처에 반영하기 위함
			StatusText = "'" + mod.Title + "' 추가 완료 — 유저 런처에 반영됩니다.";
		}
		catch (Exception ex) { StatusText = "'" + mod.Title + "' 추가 실패: " + ex.Message; }
		finally { Busy = false; }
	}
}
