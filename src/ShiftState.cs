/*
 * Holds the shift number, its opening date and the next cheque number.
 */
using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class ShiftState
    {
        public int next_cheque_number { get; set; }

        public int shift_number { get; set; }

        public DateTime shift_open_date { get; set; }
    }
}
