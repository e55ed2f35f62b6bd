#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when it is missing, starts it on 127.0.0.1 and creates,
# idempotently, the sample database, the test database and the accounts the sample host and the
# tests connect with (dalmebex_app, which may also create the tests' own dalmebex_test* databases),
# plus two accounts to mask for (analyst, support).
set -e
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
if ! command -v mariadb >/dev/null 2>&1 || ! [ -x /usr/sbin/mariadbd ]; then
  $SUDO apt-get update
  $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! $SUDO mariadb-admin ping --silent >/dev/null 2>&1; then
  $SUDO service mariadb start || true
  for _ in $(seq 1 30); do $SUDO mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
$SUDO mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS dalmebex_sample;
CREATE DATABASE IF NOT EXISTS dalmebex_test;
CREATE TABLE IF NOT EXISTS dalmebex_sample.people (
  id INT PRIMARY KEY,
  first_name VARCHAR(50) NOT NULL,
  last_name VARCHAR(50) NOT NULL,
  email VARCHAR(100),
  phone VARCHAR(30),
  birth_date DATE,
  salary DECIMAL(10,2)
);
INSERT IGNORE INTO dalmebex_sample.people VALUES
  (1, 'Ada', 'Lovelace', 'ada@example.com', '+44 20 7946 0001', '1815-12-10', 5200.00),
  (2, 'Alan', 'Turing', 'alan@example.com', '+44 20 7946 0002', '1912-06-23', 6100.00),
  (3, 'Grace', 'Hopper', 'grace@example.com', '+1 202 555 0103', '1906-12-09', 7300.00),
  (4, 'Edsger', 'Dijkstra', 'edsger@example.com', '+31 20 555 0104', '1930-05-11', 6800.00);
CREATE USER IF NOT EXISTS 'dalmebex_app'@'127.0.0.1' IDENTIFIED BY 'dalmebex-app';
GRANT ALL PRIVILEGES ON dalmebex_sample.* TO 'dalmebex_app'@'127.0.0.1';
GRANT ALL PRIVILEGES ON `dalmebex\_test%`.* TO 'dalmebex_app'@'127.0.0.1';
GRANT SELECT ON mysql.user TO 'dalmebex_app'@'127.0.0.1';
CREATE USER IF NOT EXISTS 'analyst'@'127.0.0.1' IDENTIFIED BY 'analyst';
CREATE USER IF NOT EXISTS 'support'@'127.0.0.1' IDENTIFIED BY 'support';
GRANT SELECT ON dalmebex_sample.* TO 'analyst'@'127.0.0.1', 'support'@'127.0.0.1';
GRANT SELECT ON dalmebex_test.* TO 'analyst'@'127.0.0.1', 'support'@'127.0.0.1';
SQL
