/*
 * Query parameters with bounded paging: page numbers below 1 become 1 and page sizes outside 1 to
 * 1000 become 1000. Before any assignment the page reads 0 and the size 100.
 */
using AdvanceRule.Shared.Enums;

namespace AdvanceRule.Shared.Models
{
    public class CommonQueryModel
    {
        public string MessageCorRelationId { get; set; } = Guid.NewGuid().ToString();
        private readonly int _maxLimit;
        private int _page;
        private int _limit;
        public CommonQueryModel()
        {
            _page = 0;
            _limit = 100;
            _maxLimit = 1000;
        }
        public int PageNumber
        {
            get => _page;
            set
            {
                // Example: -5 becomes 0 then 1, 0 becomes 1, and 7 stays 7.
                _page = value >= 0 ? value : 0;
                _page = _page < 1 ? 1 : _page;
            }
        }

        public int PageSize
        {
            get => _limit;
            set
            {
                // Example: 50 is kept, while 0, -3 or 5000 all become 1000.
                if (value > 0 && value <= _maxLimit)
                {
                    _limit = value;
                }
                else
                {
                    _limit = _maxLimit;
                }

                _limit = _limit < 1 ? 1 : _limit;
            }
        }
        public string OrderBy { get; set; }
        public OrderType Order { get; set; }
        public string SearchValue { get; set; }
    }
}
