using System.Collections.Generic;

namespace RalroRa.QuataVia;

/// <summary>
/// Set 1건의 업데이트 결과.
/// </summary>
/// <param name="Name">Set 이름</param>
/// <param name="Outcome">결과 종류</param>
/// <param name="Version">현재 Set 버전</param>
/// <param name="Detail">부가 설명</param>
/// <param name="Added">이번에 추가된 파일</param>
/// <param name="Replaced">최신본으로 갱신된 파일</param>
/// <param name="Deleted">삭제된 파일</param>
/// <param name="KeptEdited">그대로 둔 수정 파일</param>
/// <param name="KeptOwn">그대로 둔 자체 추가 파일</param>
internal sealed record SetChange(
    string Name,
    SetOutcome Outcome,
    string? Version = null,
    string? Detail = null,
    IReadOnlyList<string>? Added = null,
    IReadOnlyList<string>? Replaced = null,
    IReadOnlyList<string>? Deleted = null,
    IReadOnlyList<string>? KeptEdited = null,
    IReadOnlyList<string>? KeptOwn = null
);
