-- The phone system's queue call table, as far as QSnapshot reads it.
CREATE TABLE IF NOT EXISTS callcent_queuecalls (
    q_num varchar(20) NOT NULL,
    time_start timestamptz NOT NULL,
    reason_noanswercode integer NOT NULL DEFAULT 0,
    reason_failcode integer NOT NULL DEFAULT 0,
    deal_status integer NOT NULL DEFAULT 0,
    is_visible boolean NOT NULL DEFAULT true
);
