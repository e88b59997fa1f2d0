using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalChronicleService
    {
        // 이벤트 식별자와 인자 형식별 키를 받는다. 지역화 원문을 받지 않는다.
        bool Record(long characterId, string eventId, string textKey,
            params string[] arguments);

        IReadOnlyList<JournalChronicleEntry>
            GetEntries(long characterId);
    }
}
