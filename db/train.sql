-- The trains and carriages that the Поезд tab lists (src/Calibrator/TrainActions.cs).
CREATE DATABASE IF NOT EXISTS train;
USE train;

CREATE TABLE IF NOT EXISTS trains (
    tr_beginTimestamp BIGINT UNSIGNED NOT NULL PRIMARY KEY,
    tr_trainindex VARCHAR(64) NOT NULL DEFAULT '',
    tr_trainnumber VARCHAR(64) NOT NULL DEFAULT '',
    tr_erasedTimestamp BIGINT UNSIGNED NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS carriages (
    ca_id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ca_trainBeginTimestamp BIGINT UNSIGNED NOT NULL,
    ca_position INT NOT NULL,
    ca_number VARCHAR(32) NOT NULL DEFAULT '',
    ca_weight INT NOT NULL DEFAULT 0
);
