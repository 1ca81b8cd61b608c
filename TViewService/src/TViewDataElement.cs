/*
 * Base for timestamped data: samples and alarms inherit TViewTimeStamp, and ToString prints it
 * followed by " base class".
 */
using System;


namespace TViewService {
    public class TViewDataElement {


        public DateTime TViewTimeStamp { get; set; }

        public TViewDataElement() { }
        public override string ToString() {
            return this.TViewTimeStamp.ToString() + " base class";
        }
    }

}
