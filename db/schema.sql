-- База данных ZhkhApp (PostgreSQL). Загружается db/setup.sh.

-- crypt и gen_salt для паролей
CREATE EXTENSION pgcrypto;

CREATE TABLE roles (
    role_id   serial PRIMARY KEY,
    role_name text NOT NULL UNIQUE
);

CREATE TABLE persons (
    person_id   serial PRIMARY KEY,
    last_name   text NOT NULL,
    first_name  text NOT NULL,
    middle_name text
);

CREATE TABLE users (
    user_id       serial PRIMARY KEY,
    username      text NOT NULL UNIQUE,
    password_hash text NOT NULL,
    role_id       integer NOT NULL REFERENCES roles,
    person_id     integer REFERENCES persons
);

CREATE TABLE streets (
    street_id   serial PRIMARY KEY,
    street_name text NOT NULL
);

CREATE TABLE addresses (
    address_id   serial PRIMARY KEY,
    street_id    integer NOT NULL REFERENCES streets,
    house_number text NOT NULL
);

CREATE TABLE apartments (
    apartment_id   serial PRIMARY KEY,
    apt_number     text NOT NULL,
    area           numeric(8,2),
    resident_count integer,
    address_id     integer REFERENCES addresses
);

CREATE TABLE receipts (
    receipt_id          serial PRIMARY KEY,
    apartment_id        integer NOT NULL REFERENCES apartments,
    period_month        integer NOT NULL,
    period_year         integer NOT NULL,
    total_sum           numeric(12,2) NOT NULL,
    penalty             numeric(12,2) NOT NULL DEFAULT 0,
    issued_to_person_id integer REFERENCES persons,
    status              text,
    remaining_amount    numeric(12,2)
);

CREATE TABLE payments (
    payment_id     serial PRIMARY KEY,
    receipt_id     integer NOT NULL REFERENCES receipts,
    payment_date   date NOT NULL DEFAULT CURRENT_DATE,
    amount         numeric(12,2) NOT NULL,
    payment_method text,
    status         text NOT NULL DEFAULT 'paid'
);

CREATE TABLE operation_log (
    log_id      serial PRIMARY KEY,
    table_name  text NOT NULL,
    operation   text NOT NULL,
    changed_by  text NOT NULL,
    record_id   integer,
    change_date timestamp NOT NULL DEFAULT now()
);

-- Имя человека «фамилия имя отчество»: одно для входа, квитанций и платежей
CREATE FUNCTION person_full_name(p persons) RETURNS text AS $$
    SELECT concat_ws(' ', p.last_name, p.first_name, NULLIF(p.middle_name, ''))
$$ LANGUAGE sql;

-- Вход: строка (user_id, role_name, full_name), если имя и пароль (bcrypt с солью) совпали
CREATE FUNCTION authenticate_user(p_username text, p_password text)
RETURNS TABLE (user_id integer, role_name text, full_name text) AS $$
    SELECT u.user_id, r.role_name,
           COALESCE(NULLIF(person_full_name(p), ''), u.username)
    FROM users u
    JOIN roles r ON r.role_id = u.role_id
    LEFT JOIN persons p ON p.person_id = u.person_id
    WHERE u.username = p_username AND u.password_hash = crypt(p_password, u.password_hash)
$$ LANGUAGE sql;

-- Остаток и статус квитанции: сумма с пени за вычетом её платежей
CREATE FUNCTION receipts_set_remaining() RETURNS trigger AS $$
DECLARE
    paid numeric := (SELECT COALESCE(SUM(amount), 0) FROM payments WHERE receipt_id = NEW.receipt_id);
BEGIN
    NEW.remaining_amount := NEW.total_sum + NEW.penalty - paid;
    NEW.status := CASE WHEN NEW.remaining_amount <= 0 THEN 'Оплачена'
                       WHEN paid > 0 THEN 'Частично оплачена'
                       ELSE 'Не оплачена' END;
    RETURN NEW;
END
$$ LANGUAGE plpgsql;

CREATE TRIGGER trg_receipts_remaining BEFORE INSERT OR UPDATE ON receipts
    FOR EACH ROW EXECUTE FUNCTION receipts_set_remaining();

-- Платёж изменён: квитанции, которых он касается, пересчитывает их триггер
CREATE FUNCTION payments_update_receipt() RETURNS trigger AS $$
BEGIN
    UPDATE receipts SET total_sum = total_sum WHERE receipt_id IN (OLD.receipt_id, NEW.receipt_id);
    RETURN NULL;
END
$$ LANGUAGE plpgsql;

CREATE TRIGGER trg_payments_receipt AFTER INSERT OR UPDATE OR DELETE ON payments
    FOR EACH ROW EXECUTE FUNCTION payments_update_receipt();

-- Журнал изменений квитанций
CREATE FUNCTION receipts_log() RETURNS trigger AS $$
BEGIN
    INSERT INTO operation_log (table_name, operation, changed_by, record_id)
    VALUES (TG_TABLE_NAME, TG_OP, current_user,
            CASE WHEN TG_OP = 'DELETE' THEN OLD.receipt_id ELSE NEW.receipt_id END);
    RETURN NULL;
END
$$ LANGUAGE plpgsql;

CREATE TRIGGER trg_receipts_log AFTER INSERT OR UPDATE OR DELETE ON receipts
    FOR EACH ROW EXECUTE FUNCTION receipts_log();

-- Пени на неоплаченный остаток за каждый день после срока оплаты (10-е число следующего месяца)
CREATE FUNCTION calculate_penalty(p_receipt_id integer, p_on_date date) RETURNS numeric AS $$
DECLARE
    daily_rate CONSTANT numeric := 0.001;
    r receipts;
    overdue_days integer;
BEGIN
    SELECT * INTO r FROM receipts WHERE receipt_id = p_receipt_id;
    overdue_days := p_on_date - (make_date(r.period_year, r.period_month, 10) + interval '1 month')::date;
    IF r.remaining_amount IS NULL OR r.remaining_amount <= 0 OR overdue_days <= 0 THEN
        RETURN 0;
    END IF;
    RETURN round(r.remaining_amount * daily_rate * overdue_days, 2);
END
$$ LANGUAGE plpgsql;

CREATE VIEW v_receipts_full AS
SELECT r.receipt_id, a.apt_number,
       s.street_name || ', д.' || ad.house_number AS full_address,
       r.period_month, r.period_year, r.total_sum, r.penalty,
       r.total_sum + r.penalty AS total_with_penalty,
       r.status, r.remaining_amount,
       person_full_name(p) AS debtor_name
FROM receipts r
JOIN apartments a ON a.apartment_id = r.apartment_id
LEFT JOIN addresses ad ON ad.address_id = a.address_id
LEFT JOIN streets s ON s.street_id = ad.street_id
LEFT JOIN persons p ON p.person_id = r.issued_to_person_id;

CREATE VIEW v_apartment_debt AS
SELECT a.apt_number,
       s.street_name || ', д.' || ad.house_number AS address,
       t.total_accrued, t.total_paid, t.total_accrued - t.total_paid AS current_debt
FROM apartments a
LEFT JOIN addresses ad ON ad.address_id = a.address_id
LEFT JOIN streets s ON s.street_id = ad.street_id
CROSS JOIN LATERAL (
    SELECT (SELECT COALESCE(SUM(r.total_sum + r.penalty), 0) FROM receipts r
            WHERE r.apartment_id = a.apartment_id) AS total_accrued,
           (SELECT COALESCE(SUM(pm.amount), 0) FROM payments pm JOIN receipts r ON r.receipt_id = pm.receipt_id
            WHERE r.apartment_id = a.apartment_id) AS total_paid
) t;

CREATE VIEW v_payment_history AS
SELECT pm.payment_id, a.apt_number,
       person_full_name(p) AS payer_name,
       r.period_month, r.period_year, pm.payment_date, pm.amount, pm.payment_method
FROM payments pm
JOIN receipts r ON r.receipt_id = pm.receipt_id
JOIN apartments a ON a.apartment_id = r.apartment_id
LEFT JOIN persons p ON p.person_id = r.issued_to_person_id;

INSERT INTO roles (role_name) VALUES ('admin'), ('operator'), ('resident');

INSERT INTO users (username, password_hash, role_id)
SELECT 'admin', crypt('admin123', gen_salt('bf')), role_id FROM roles WHERE role_name = 'admin';

INSERT INTO streets (street_name) VALUES ('ул. Ленина'), ('ул. Садовая');

INSERT INTO addresses (street_id, house_number) VALUES (1, '10'), (1, '12'), (2, '5');
